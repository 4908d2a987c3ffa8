/*
 * Holds the serializable hero-progression data. HeroCatalog carries the shared tuning: class
 * prices and unlock levels, timers, per-level and per-attribute gains, and the category, class and
 * skill lists. HeroProgress is one player's saved state, with attribute points, learned skills
 * with their ready times, and timed effects. HeroView bundles a progress record, the catalogue and
 * a now value. The visual-event and area records describe skill effects by position and radius.
 * Only HeroProgress holds logic, in two small helpers.
 */
using System;


namespace Obvera.Dedicated
{
    [Serializable]
    public sealed class HeroCatalog
    {
        public int version = 1;
        public int balanceRevision = 1;
        /// <summary>
        /// prices and requiredLevels hold five entries each and both rise strictly, from 20 to 300
        /// and from 2 to 10, so pairing them by index stays in range.
        /// </summary>
        public int[] prices = { 20, 50, 100, 180, 300 };
        public int[] requiredLevels = { 2, 4, 6, 8, 10 };
        /// <summary>
        /// 30 × 86400 gives 2,592,000, which is thirty days expressed in seconds.
        /// </summary>
        public double changeSeconds = 30 * 86400;
        public double combatSeconds = 10;
        public double logoutSeconds = 15;
        public float regenerationInterval = 2f;
        public float healthPerLevel = 18f;
        public float manaPerLevel = 2f;
        public float damagePerLevel = .5f;
        public float healthPerEndurance = 8f;
        public float manaPerIntellect = 3f;
        public float armorPerStrength = .10f;
        public float damageGain = .6f;
        public float attributeKnee = 150f;
        public float evasionBase = .05f;
        public float evasionGain = .3f;
        /// <summary>
        /// The cap of .35 sits above the base of .05; these are plain stored numbers with no
        /// formula here.
        /// </summary>
        public float evasionCap = .35f;
        public HeroCategory[] categories = Array.Empty<HeroCategory>();
        public HeroClass[] classes = Array.Empty<HeroClass>();
        public HeroSkill[] skills = Array.Empty<HeroSkill>();
    }
    [Serializable]
    public sealed class LearnedSkill
    {
        public string id;
        public int level;
        public double readyAt;
    }
    [Serializable]
    public sealed class HeroEffect
    {
        public string id, source;
        public int level;
        public float power;
        public double expiresAt, nextTick;
        public bool harmful, pvpUnlawful;
    }
    [Serializable]
    public sealed class HeroProgress
    {
        public int version = 1;
        /// <summary>
        /// ClassUnlockLevel is a const, so it is static rather than a per-record field. Serializers
        /// skip it, and assemblies that read it embed the value 2 at build time.
        /// </summary>
        public const int ClassUnlockLevel = 2;
        public bool classListOpened;
        public int revision;
        public double nextChangeAt;
        public double combatUntil;
        public double globalReadyAt;
        public string classId = "";
        public int strength, endurance, intellect, agility;
        public LearnedSkill[] skills = Array.Empty<LearnedSkill>();
        public HeroEffect[] effects = Array.Empty<HeroEffect>();
        /// <summary>
        /// Plain sum of the four attribute fields, with no check for negative values or overflow.
        /// </summary>
        public int Spent => strength + endurance + intellect + agility;
        /// <summary>
        /// True only when level is at least 2, the class list was never opened and classId is null
        /// or empty. For example, level 2 with classListOpened false and classId "" gives true,
        /// while level 1, or any non-empty classId, gives false.
        /// </summary>
        public bool NeedsClassIntroduction(int level) => level >= ClassUnlockLevel && !classListOpened && string.IsNullOrEmpty(classId);
    }
    [Serializable]
    public sealed class HeroView
    {
        public HeroProgress progress;
        public HeroCatalog catalog;
        public double now, castEnds;
        public string castSkill;
        public bool inCombat, underAttack, canChange, busy;
        public int freePoints;
    }
    [Serializable]
    public sealed class SkillVisualEvent
    {
        public string id, source, kind, skill;
        public string target;
        public double x, z, fromX, fromZ, duration;
        public float radius;
    }
    [Serializable]
    public sealed class SkillAreaView
    {
        public string id, source, skill;
        public double x, z, expiresAt;
        public float radius;
    }
}
