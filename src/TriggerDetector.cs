/*
 * Reacts when a collider enters this trigger. If the collider's parent has a TransformableObject
 * that agrees to transform, it either plays the transformer animation or, when GameScript flags
 * the next item as a bonus, is replaced by a randomly chosen bonus prefab. The pool of bonuses
 * comes from cooldowns, factory and XP levels, config values and rewarded ad availability. The
 * spawned bonus takes the original's parent, position and rotation and is registered with the
 * enclosing LevelScript.
 */
using UnityEngine;
using Random = UnityEngine.Random;
using System;
using System.Collections.Generic;

public class TriggerDetector : MonoBehaviour {

	public Animator TransformerAnimator;
	public GameObject CashBonus;
	public GameObject SpeedBonus;
	public GameObject PowerBonus;
    public GameObject FrenzyBonus;

    public void OnTriggerEnter2D(Collider2D other)
	{
		// The collider is expected on a child object, and the transformable object is its parent.
		var parent = other.transform.parent.gameObject;
		var dest = parent.GetComponent<TransformableObject>();
		if (dest != null && dest.TransformObject())
		{
			// The flag is cleared here, so each time it is set only one object gets replaced.
			if (GameScript.NextIsBonus)
			{
				GameScript.NextIsBonus = false;

				GameObject prefabBonus = null;
				var list = new List<GameObject>();

                // On factory level 1, when mushrooms don't require an ad and the cooldown has
                // passed, the speed bonus is the only entry.
                if (!ConfigManager.Panel.mushroomForceAd && GameScript.Instance.FactoryLevel == 1
                    && DateTime.UtcNow > GameScript.Instance.LastMushroomFinish.AddMinutes(ConfigManager.Panel.minutesbetweenMushrooms))
                {
					list.Add(SpeedBonus);
				}
				else
				{
					// Cash is always added on this path, so the list is never empty when an entry
					// is drawn from it.
					list.Add(CashBonus);

					// Double Bonus
					if (GameScript.XPLevel >= ConfigManager.Panel.xpLevelsBeforDouble)
					{
						// Speed needs a time scale of 1 or less and an expired mushroom cooldown;
						// if config forces an ad and the player has ads, a ready rewarded ad is
						// also needed.
						bool mushroomAvailable = Time.timeScale <= 1.0f && DateTime.UtcNow > GameScript.Instance.LastMushroomFinish.AddMinutes(ConfigManager.Panel.minutesbetweenMushrooms);
						if (!GameScript.Instance.NoAds && ConfigManager.Panel.mushroomForceAd && !AdsManagerScript.Instance.IsRewardedAdAvailable("Mushroom"))
						{
							mushroomAvailable = false;
						}
	                    bool powerswipeAvailable;
						// VIP players never get the power swipe; otherwise it needs an expired
						// cooldown and a high enough factory level.
						if (!GameScript.Instance.IsVIP && DateTime.UtcNow > GameScript.Instance.LastPowerswipeFinish.AddMinutes(ConfigManager.Panel.minutesbetweenPowerswipes))
						{
							powerswipeAvailable = GameScript.Instance.FactoryLevel >= ConfigManager.Panel.lineUnlockBeforePowerSwipe;
						}
	                    else
	                    {
	                        powerswipeAvailable = false;
	                    }

	                    if (!GameScript.Instance.NoAds && ConfigManager.Panel.powerSwipeForceAd && !AdsManagerScript.Instance.IsRewardedAdAvailable("Power"))
	                    {
							powerswipeAvailable = false;
						}

	                    var frenzyAvailable = DateTime.UtcNow > GameScript.Instance.LastFrenzy.AddMinutes(ConfigManager.Panel.minutesbetweenFrenzy)
						    && GameScript.Instance.FactoryLevel >= ConfigManager.Panel.lineUnlockBeforeFrenzy
	                        && AdsManagerScript.Instance.IsRewardedAdAvailable("Frenzy");

	                    if (mushroomAvailable)
	                    {
							list.Add(SpeedBonus);
						}
						if (powerswipeAvailable)
						{
							list.Add(PowerBonus);
						}
	                    if (frenzyAvailable)
	                    {
	                        // Frenzy is added frenzyProbaBoost times to weight the draw: cash,
	                        // speed and 3 frenzy entries give frenzy a 3 in 5 chance.
	                        for (int i = 0; i < ConfigManager.Panel.frenzyProbaBoost; i++)
	                        {
	                            list.Add(FrenzyBonus);
	                        }
	                    }
	                }
				}

	            // The integer Random.Range excludes its upper bound, so any index from 0 to
	            // Count-1 can be drawn.
	            prefabBonus = list[Random.Range(0, list.Count)];

	            var itemBonus = Instantiate(prefabBonus);
	            // The bonus becomes a sibling of the replaced object and takes its local pose
	            // before it is activated.
	            itemBonus.transform.SetParent(parent.transform.parent);
	            var levelScript = parent.GetComponentInParent<LevelScript>();
	            levelScript.AddItem(itemBonus);

				itemBonus.transform.localPosition = parent.transform.localPosition;
				itemBonus.transform.localRotation = parent.transform.localRotation;
				itemBonus.SetActive(true);

				// The original is destroyed rather than shown in its transformed look.
				Destroy(parent);
			}
			else
			{
				TransformerAnimator.SetTrigger("Transform");
			}
		}
	}
}
