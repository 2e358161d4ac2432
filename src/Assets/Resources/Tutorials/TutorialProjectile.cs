/*
 * Builds a rich-text stat sheet for the projectile fired by a configured cannon and shows it as
 * one text object under the given parent. Damage, penetration, range or duration, falloff,
 * accuracy, blast and special traits are appended in order to one string. Two flags change the
 * layout: timeInsteadOfRange shows time-based figures and drops accuracy, and noRangeMultInFalloff
 * prints falloff key times without scaling them by range. The created object goes into
 * generatedTexts so the caller can destroy it later; generatedTextures is left untouched.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

[CreateAssetMenu(fileName = "Tutorial", menuName = "Scriptable Objects/Tutorials/Projectile")]
public class TutorialProjectile : TutorialBase {
    [SerializeField]
    private fixedCannon cannon;
    [SerializeField]
    private string displayName;

    [SerializeField]
    private bool timeInsteadOfRange;

    [SerializeField]
    private bool noRangeMultInFalloff;
    public override void GetText(GameObject textPrefab,Transform textParent, List<Texture> generatedTextures, List<GameObject> generatedTexts) {

        // Every stat below is read from this projectile, except accuracy, which comes from the
        // cannon itself.
        projectile proj = cannon.p;
        string s = string.Empty;

        s += "<b><size=16>" + displayName + "</size></b>\n";
        s += "<b>Damage:</b> " + proj.GetBaseDamage() + "\n";
        s += "<b>Armor Penetration:</b> " + proj.gArmorPenetration + " %\n";
        s+="<b>Blast Resistance Damage:</b> " + proj.GetBRDamageMult().ToString("p0") + "\n";

        // Range is distance travelled over the projectile's lifetime, rounded to whole metres; for
        // example 150 m/s for 2 s gives 300 m. It is also used below to turn falloff key times and
        // prime times into metres.
        float range = Mathf.Round(proj.speed * proj.lifeTime);
        if (timeInsteadOfRange) {
            // The "0." format rounds to a whole number with no decimals, so a 2.6 s lifetime shows
            // as "3s".
            s += "<b>Duration:</b> " + proj.lifeTime.ToString("0.") + "s\n";
           
        }
        else {
            s += "<b>Range:</b> " + range.ToString("0.") + "m\n";
        }

        // A stationary projectile gets no speed line.
        if(proj.speed > 0)
        s+="<b>Speed:</b> " + proj.speed.ToString() + "m/s\n";
        //Damage falloff
        AnimationCurve fallof = proj.damageFalloff;
       
        if (timeInsteadOfRange) {
            s += "<b>Duration Damage Falloff:</b> ";
            int keyCount = fallof.keys.Length;
            int k = 0;
            foreach (Keyframe keyframe in fallof.keys) {
                // Key times are treated as fractions of the lifetime; a key at time 0.5 with value
                // 0.8 and a 4 s lifetime prints "80% (2s)".
                s += keyframe.value.ToString("p0") + " (" + (keyframe.time * (proj.lifeTime)).ToString("0") + "s)";
                // The separator goes between entries, never after the last one.
                if (k < keyCount - 1)
                    s += ", ";
                k++;
            }
            s += "\n";
        } else {
            // By default key times are scaled by range, so a key at 0.5 with a 300 m range prints
            // "150m"; with the flag set the raw key time is printed as metres.
            float rangeMult = noRangeMultInFalloff ? 1f : range;
            s += "<b>Range Damage Falloff:</b> ";
            int keyCount = fallof.keys.Length;
            int k = 0;
            foreach (Keyframe keyframe in fallof.keys) {
                s += keyframe.value.ToString("p0") + " (" + (keyframe.time * rangeMult).ToString("0") + "m)";
                if (k < keyCount - 1)
                    s += ", ";
                k++;
            }
            s += "\n";
        }
        // Accuracy is shown only in range mode.
        if (!timeInsteadOfRange) {
            s += "<b>Accuracy:</b> " + cannon.baseAccuracy.ToString("0.") + "m deflection at 300m ";
            if (cannon.captainAimableFirepower)
                s += "(+Accuracy Scaling)\n";
            else s += "\n";
        }
        // Penetration wins over blast radius; with radius 2, blastShape.z 1.5 and penetration 1 it
        // prints "4m". Otherwise the radius is scaled by blastShape.x, and "-" is printed when
        // there is no radius.
        if (proj.blastPenetration > 0)
            s += "<b>Pentration:</b> " + (proj.blastRadius * proj.blastShape.z + proj.blastPenetration).ToString("0.##") + "m\n";
        else if (proj.blastRadius > 0)
            s += "<b>Blast Radius:</b> " + (proj.blastRadius * proj.blastShape.x).ToString("0.##") + "m\n";
        else s += "<b>Blast Radius:</b> -\n";
        s += "<b>Special:</b>";
        // Tracks whether any trait was appended, so "None" is printed when none was.
        bool anySpecial = false;
        // Airburst takes precedence over a primed blast. Prime time becomes distance through range
        // / lifeTime, the rounded speed; prime at 0.5 s with 300 m over 2 s prints "75m".
        if (proj.airburst) {
            anySpecial = true;
            s += " Airburst (Prime at: " + (proj.airburstPrimeTime * range / proj.lifeTime).ToString() + "m)";
        }else if(proj.blastPrimeTime > 0) {
            anySpecial = true;
            s += " Primed Blast (Prime at: " + (proj.blastPrimeTime * range / proj.lifeTime).ToString() + "m)";
        }
        if (proj.wobble) {
            anySpecial = true;
            s += " Wobble";
        }
        if (proj.guided) {
            anySpecial = true;
            s += " Guided";
        }
        if (!anySpecial)
            s += " None";

        // The prefab copy is activated because the template may be inactive, and it is recorded so
        // the display can destroy it when the next tutorial loads.
        GameObject go = Instantiate(textPrefab, textParent);
        go.SetActive(true);
        go.GetComponent<TextMeshProUGUI>().text = s;
        generatedTexts.Add(go);
    }
}
