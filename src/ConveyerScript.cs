using UnityEngine;

/// <summary>
/// A belt that carries the items lying on it to the right at Speed, plus a short-lived boost from
/// swipes.
/// </summary>
public class ConveyerScript : MonoBehaviour
{
    public float Speed;
    public float MaxBoost = 15f;
    public float BoostDecay = 10f;

    private float _boost;

    /// <summary>
    /// v is the swipe strength; a fifth of it is added to the belt's speed and fades within a
    /// second or two.
    /// </summary>
    public void Boost(float v)
    {
        _boost = Mathf.Min(_boost + v * 0.2f, MaxBoost);
    }

    void Update()
    {
        _boost = Mathf.Max(0f, _boost - BoostDecay * Time.deltaTime);
    }

    void OnCollisionStay2D(Collision2D collision)
    {
        if (collision.rigidbody != null)
        {
            collision.rigidbody.velocity = new Vector2(Speed + _boost, 0f);
        }
    }
}
