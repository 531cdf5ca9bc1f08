/*
 * Drives an upgrade button's locked look, its labels and an optional bulk-buy sub-button. Only one
 * button at a time shows bulk buy. Static fields hold that button, its cost sequence and its
 * starting level, so SetBigIncrement on one button hides the previous one. UpdateBigIncrements
 * walks up to ten levels from the starting level and counts how many the current balance can pay
 * for. It hides the option when fewer than two fit, and otherwise shows the count and total cost.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Assets;

public class UpgradeButton : MonoBehaviour
{
    public Image Picto;
    public Image ButtonBG;
    public Image Flash;
    public Text LevelText;
    public Text CostText;

    EventTrigger _eventTrigger;

    RectTransform _labelLayout;

    GameObject BigIncrement;
    Text IncrementStepsText;
    Text IncrementCostText;

    static HugeSequencePolynomial _bigIncrementSequence;
    static int _bigIncrementCurLevel;
    static int _bigIncrementLevelsCount;

    void Awake()
    {
        _eventTrigger = GetComponent<EventTrigger>();
        // Awake needs these child paths to exist in the button's hierarchy: Button/Layout,
        // LargeIncrementButton and its TextLevel and TextCost texts.
        _labelLayout = transform.Find("Button/Layout") as RectTransform;

        BigIncrement = transform.Find("LargeIncrementButton").gameObject;
        IncrementStepsText = transform.Find("LargeIncrementButton/Button/TextLevel").GetComponent<Text>();
        IncrementCostText = transform.Find("LargeIncrementButton/Button/TextCost").GetComponent<Text>();
    }

    /// <summary>
    /// The static field is cleared before DisableBigIncrement is called because that method calls
    /// HidePrevious again; without this reset the two would recurse forever.
    /// </summary>
    static void HidePrevious()
    {
        if (_prevBigIncrement != null)
        {
            var temp = _prevBigIncrement;
            _prevBigIncrement = null;
            temp.DisableBigIncrement();
        }
    }

    static UpgradeButton _prevBigIncrement = null;

    public void DisableBigIncrement()
    {
        HidePrevious();
        // Puts the main label back at y 65 while bulk buy is hidden; SetBigIncrement lifts it to
        // 148 to make room.
        _labelLayout.anchoredPosition = new Vector2(0, 65);
        BigIncrement.SetActive(false);
    }

    public void SetBigIncrement(HugeSequencePolynomial sequence)
    {
        HidePrevious();

        _labelLayout.anchoredPosition = new Vector2(0, 148);
        BigIncrement.SetActive(true);

        _prevBigIncrement = this;
        _bigIncrementSequence = sequence;
        // Saves the sequence's level now so every later update restarts from it, since the loop
        // advances the sequence.
        _bigIncrementCurLevel = sequence.level;

        UpdateBigIncrements();
    }

    public static int BigIncrementLevelsCount
    {
        get { return _bigIncrementLevelsCount; }
    }

    public static void UpdateBigIncrements()
    {
        if (_prevBigIncrement != null)
        {
            HugeNumber sum = 0;
            _bigIncrementLevelsCount = 0;

            // Rewinds the sequence to the saved level, because the previous run left it advanced.
            _bigIncrementSequence.SetLevel(_bigIncrementCurLevel);
            for (int i = 0; i < 10; i++)
            {
                var value = _bigIncrementSequence.CurrentValue;
                // A level counts only if the running total still fits the balance and the level is
                // below 99. With a balance of 100 and costs of 30, 40 and 50, the totals 30 and 70
                // fit but 120 does not, giving a count of 2 and a sum of 70.
                if (sum + value <= GameScript.CurrentBalance
                    // max level check
                    && _bigIncrementSequence.level < 99)
                {
                    sum += value;
                    _bigIncrementLevelsCount++;
                    _bigIncrementSequence.Next();
                }
                else
                {
                    break;
                }
            }
            // With fewer than two affordable levels, the option is hidden and no button keeps it.
            if (_bigIncrementLevelsCount < 2)
            {
                _prevBigIncrement.DisableBigIncrement();
                _prevBigIncrement = null;
            }
            else
            {
				// The level count is passed as the format argument of the "mulbuy" text.
				_prevBigIncrement.IncrementStepsText.SetLocText("mulbuy", _bigIncrementLevelsCount.ToString());

                _prevBigIncrement.IncrementCostText.text = "$" + sum;
            }
        }
    }

    void Start()
    {
        // Every button starts locked until code calls SetLocked(false).
        SetLocked(true);
    }

    public void SetLocked(bool val)
    {
        // Fetched again here in case SetLocked runs before Awake has set it.
        if (_eventTrigger == null)
        {
            _eventTrigger = GetComponent<EventTrigger>();
        }
        // A locked button's EventTrigger is disabled, so it stops reacting to pointer events.
        _eventTrigger.enabled = !val;

        if (val)
        {
            // Locking greys the icon, background and level text; CostText keeps its colour.
            var lockedColor = new Color(0.61f, 0.61f, 0.61f);

            Picto.color = lockedColor;
            ButtonBG.color = lockedColor;
            LevelText.color = lockedColor;
        }
        else
        {
            Picto.color = Color.white;
            ButtonBG.color = new Color(1f, 0.37f, 0.37f);
            // Unlocking also clears the background's material, and locking does not put it back.
            ButtonBG.material = null;
            LevelText.color = Color.white;
        }
    }

    public void SetLabels(string cost, string level)
    {
        LevelText.text = level;
        CostText.text = cost;
    }
}
