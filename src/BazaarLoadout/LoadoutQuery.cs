using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarLoadout
{
    // All catalog and unlock reads the mod needs, kept behind one seam.
    internal static class LoadoutQuery
    {
        /// <summary>
        /// BodyIndex.None short-circuits to null here, and every helper built on this inherits that
        /// handling of a missing body.
        /// </summary>
        public static CharacterBody GetBodyPrefabComponent(BodyIndex bodyIndex)
        {
            return bodyIndex == BodyIndex.None ? null : BodyCatalog.GetBodyPrefabBodyComponent(bodyIndex);
        }

        /// <summary>
        /// Each call fetches the components fresh from the prefab, and slot numbering is the order
        /// GetComponents returns them in. A missing prefab gives an empty array rather than null,
        /// so callers can bounds-check without a null test.
        /// </summary>
        public static GenericSkill[] GetSkillSlots(BodyIndex bodyIndex)
        {
            CharacterBody prefab = GetBodyPrefabComponent(bodyIndex);
            if (!prefab)
            {
                return Array.Empty<GenericSkill>();
            }

            return prefab.GetComponents<GenericSkill>();
        }

        public static int GetSkillSlotCount(BodyIndex bodyIndex)
        {
            return GetSkillSlots(bodyIndex).Length;
        }

        public static SkillFamily GetSkillFamily(BodyIndex bodyIndex, int slot)
        {
            GenericSkill[] slots = GetSkillSlots(bodyIndex);
            // Out-of-range slots and missing or destroyed components both give null.
            if (slot < 0 || slot >= slots.Length || !slots[slot])
            {
                return null;
            }

            return slots[slot].skillFamily;
        }

        public static int GetVariantCount(BodyIndex bodyIndex, int slot)
        {
            // A null family and a null variants array both count as zero variants.
            return GetSkillFamily(bodyIndex, slot)?.variants?.Length ?? 0;
        }

        /// <summary>
        /// The bounds rule matches GetVariantUnlockable: a negative or past-the-end variant, or a
        /// family without a variants array, gives null.
        /// </summary>
        public static SkillDef GetVariantSkillDef(BodyIndex bodyIndex, int slot, int variant)
        {
            SkillFamily family = GetSkillFamily(bodyIndex, slot);
            if (family?.variants == null || variant < 0 || variant >= family.variants.Length)
            {
                return null;
            }

            return family.variants[variant].skillDef;
        }

        public static UnlockableDef GetVariantUnlockable(BodyIndex bodyIndex, int slot, int variant)
        {
            SkillFamily family = GetSkillFamily(bodyIndex, slot);
            if (family?.variants == null || variant < 0 || variant >= family.variants.Length)
            {
                return null;
            }

            return family.variants[variant].unlockableDef;
        }

        /// <summary>
        /// The internal skillName is used when the language lookup yields nothing or just returns
        /// the token unchanged.
        /// </summary>
        public static string GetVariantName(BodyIndex bodyIndex, int slot, int variant)
        {
            SkillDef skillDef = GetVariantSkillDef(bodyIndex, slot, variant);
            if (!skillDef)
            {
                return "<none>";
            }

            string localized = Language.GetString(skillDef.skillNameToken);
            return !string.IsNullOrEmpty(localized) && localized != skillDef.skillNameToken
                ? localized
                : skillDef.skillName;
        }

        /// <summary>
        /// A slot is named by matching its component against the SkillLocator's four fixed skills.
        /// Any other slot is "Extra" plus its index, for example a fifth component at index 4 gives
        /// "Extra4". An index outside the array becomes "slot" plus the number.
        /// </summary>
        public static string GetSlotLabel(BodyIndex bodyIndex, int slot)
        {
            GenericSkill[] slots = GetSkillSlots(bodyIndex);
            if (slot < 0 || slot >= slots.Length)
            {
                return "slot" + slot;
            }

            CharacterBody prefab = GetBodyPrefabComponent(bodyIndex);
            SkillLocator locator = prefab ? prefab.GetComponent<SkillLocator>() : null;
            if (locator)
            {
                GenericSkill skill = slots[slot];
                if (locator.primary == skill)
                {
                    return "Primary";
                }
                if (locator.secondary == skill)
                {
                    return "Secondary";
                }
                if (locator.utility == skill)
                {
                    return "Utility";
                }
                if (locator.special == skill)
                {
                    return "Special";
                }
            }

            return "Extra" + slot;
        }

        /// <summary>
        /// Out-of-range indexes and missing components give false; otherwise the component's
        /// hideInLoadoutSelect flag decides.
        /// </summary>
        public static bool IsSlotHidden(BodyIndex bodyIndex, int slot)
        {
            GenericSkill[] slots = GetSkillSlots(bodyIndex);
            return slot >= 0 && slot < slots.Length && slots[slot] && slots[slot].hideInLoadoutSelect;
        }

        /// <summary>
        /// BodyIndex.None gives 0; otherwise SkinCatalog supplies the count for the body.
        /// </summary>
        public static int GetSkinCount(BodyIndex bodyIndex)
        {
            return bodyIndex != BodyIndex.None ? SkinCatalog.GetBodySkinCount(bodyIndex) : 0;
        }

        /// <summary>
        /// The name fallback mirrors GetVariantName, using the SkinDef's object name.
        /// </summary>
        public static string GetSkinName(BodyIndex bodyIndex, int skinIndex)
        {
            SkinDef skinDef = SkinCatalog.GetBodySkinDef(bodyIndex, skinIndex);
            if (!skinDef)
            {
                return "<none>";
            }

            string localized = Language.GetString(skinDef.nameToken);
            return !string.IsNullOrEmpty(localized) && localized != skinDef.nameToken
                ? localized
                : skinDef.name;
        }

        /// <summary>
        /// SurvivorCatalog's display order is kept, and defs that are null or have no body prefab
        /// are dropped, so every entry has a prefab to map to a body.
        /// </summary>
        public static List<SurvivorDef> GetSurvivors()
        {
            List<SurvivorDef> survivors = new List<SurvivorDef>();
            foreach (SurvivorDef def in SurvivorCatalog.orderedSurvivorDefs)
            {
                if (def && def.bodyPrefab)
                {
                    survivors.Add(def);
                }
            }
            return survivors;
        }

        /// <summary>
        /// The result is BodyIndex.None when the def, its prefab, or the prefab's CharacterBody is
        /// missing.
        /// </summary>
        public static BodyIndex GetBodyIndex(SurvivorDef def)
        {
            if (!def || !def.bodyPrefab)
            {
                return BodyIndex.None;
            }

            CharacterBody body = def.bodyPrefab.GetComponent<CharacterBody>();
            return body ? body.bodyIndex : BodyIndex.None;
        }

        /// <summary>
        /// cachedName is the fallback when the display token has no translation.
        /// </summary>
        public static string GetSurvivorName(SurvivorDef def)
        {
            if (!def)
            {
                return "<none>";
            }

            string localized = Language.GetString(def.displayNameToken);
            return !string.IsNullOrEmpty(localized) && localized != def.displayNameToken
                ? localized
                : def.cachedName;
        }

        /// <summary>
        /// This is judged from this machine's view. No unlockable means free; otherwise the
        /// catalog's client check is tried first, then any local profile via HasUnlockable.
        /// </summary>
        public static bool IsSurvivorUnlocked(SurvivorDef def)
        {
            if (!def)
            {
                return false;
            }

            if (!def.unlockableDef)
            {
                return true;
            }

            if (def.survivorIndex != SurvivorIndex.None && SurvivorCatalog.SurvivorIsUnlockedOnThisClient(def.survivorIndex))
            {
                return true;
            }

            return HasUnlockable(def.unlockableDef);
        }

        /// <summary>
        /// A null unlockable counts as owned. Otherwise the result is true as soon as one local
        /// user's profile has it, so with several local users one owner is enough.
        /// </summary>
        public static bool HasUnlockable(UnlockableDef unlockable)
        {
            if (!unlockable)
            {
                return true;
            }

            // Any local user's profile will do.
            foreach (LocalUser localUser in LocalUserManager.readOnlyLocalUsersList)
            {
                if (localUser?.userProfile != null && localUser.userProfile.HasUnlockable(unlockable))
                {
                    return true;
                }
            }

            return false;
        }

        // Unlock state for a *player*, which host validation must use: a host's
        // own profile says nothing about whether a client has unlocked a skin.
        public static bool UserHasUnlockable(NetworkUser user, UnlockableDef unlockable)
        {
            if (!unlockable)
            {
                return true;
            }

            // This is only reached with a real unlockable, so a missing user is refused rather
            // than let through.
            if (!user)
            {
                return false;
            }

            // A NetworkUser with a localUser belongs to this machine and is checked against its
            // own profile.
            UserProfile profile = user.localUser?.userProfile;
            if (profile != null)
            {
                return profile.HasUnlockable(unlockable);
            }

            // Remote users have no profile on this machine; their networked
            // unlockables list stands in for one.
            return user.unlockables != null && user.unlockables.Contains(unlockable);
        }

        /// <summary>
        /// Checks run in a fixed order: the survivor, then each skill slot's chosen variant, then
        /// the skin. The first locked item stops the check and puts its name in error. Bodies that
        /// aren't survivors skip the survivor check, and a null loadout skips everything after it.
        /// </summary>
        public static bool CheckUnlocksFor(NetworkUser user, BodyIndex bodyIndex, Loadout loadout, out string error)
        {
            error = null;

            SurvivorIndex survivorIndex = SurvivorCatalog.GetSurvivorIndexFromBodyIndex(bodyIndex);
            SurvivorDef survivor = SurvivorCatalog.GetSurvivorDef(survivorIndex);
            if (survivor && !UserHasUnlockable(user, survivor.unlockableDef))
            {
                error = $"{GetSurvivorName(survivor)} isn't unlocked for you.";
                return false;
            }

            if (loadout == null)
            {
                return true;
            }

            int slotCount = GetSkillSlotCount(bodyIndex);
            for (int slot = 0; slot < slotCount; slot++)
            {
                // Variants are read from the loadout passed in, for this bodyIndex. A variant
                // outside the family yields a null unlockable, which UserHasUnlockable treats as
                // unlocked.
                int variant = (int)loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, slot);
                if (!UserHasUnlockable(user, GetVariantUnlockable(bodyIndex, slot, variant)))
                {
                    error = $"\"{GetVariantName(bodyIndex, slot, variant)}\" isn't unlocked for you.";
                    return false;
                }
            }

            int skinIndex = (int)loadout.bodyLoadoutManager.GetSkinIndex(bodyIndex);
            // A skin index with no SkinDef passes; only an existing skin with a locked unlockable
            // fails.
            SkinDef skinDef = SkinCatalog.GetBodySkinDef(bodyIndex, skinIndex);
            if (skinDef && !UserHasUnlockable(user, skinDef.unlockableDef))
            {
                error = $"\"{GetSkinName(bodyIndex, skinIndex)}\" isn't unlocked for you.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// True exactly when the survivor catalog maps this body to a survivor.
        /// </summary>
        public static bool IsSurvivorBody(BodyIndex bodyIndex)
        {
            return SurvivorCatalog.GetSurvivorIndexFromBodyIndex(bodyIndex) != SurvivorIndex.None;
        }

        /// <summary>
        /// Progressively looser matches are tried, and the first hit is returned. The order is the
        /// exact catalog name, then the name with Body appended ("Foo" then "FooBody"), then a
        /// case-insensitive scan of every body name with and without the suffix, and finally a
        /// case-insensitive substring of a survivor's display name.
        /// </summary>
        public static BodyIndex ResolveBody(string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                return BodyIndex.None;
            }

            // Trimming lets padded arguments such as " Foo " match.
            string trimmed = query.Trim();

            BodyIndex direct = BodyCatalog.FindBodyIndex(trimmed);
            if (direct != BodyIndex.None)
            {
                return direct;
            }

            direct = BodyCatalog.FindBodyIndex(trimmed + "Body");
            if (direct != BodyIndex.None)
            {
                return direct;
            }

            // Body indexes run from 0 to bodyCount - 1, so the loop casts each int straight to
            // BodyIndex.
            int count = BodyCatalog.bodyCount;
            for (int i = 0; i < count; i++)
            {
                string name = BodyCatalog.GetBodyName((BodyIndex)i);
                if (string.Equals(name, trimmed, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, trimmed + "Body", StringComparison.OrdinalIgnoreCase))
                {
                    return (BodyIndex)i;
                }
            }

            // Survivors are scanned in display order, so a short query matches the first survivor
            // whose name contains it. GetBodyIndex can still return None for that survivor.
            foreach (SurvivorDef def in GetSurvivors())
            {
                string name = GetSurvivorName(def);
                if (!string.IsNullOrEmpty(name) && name.IndexOf(trimmed, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return GetBodyIndex(def);
                }
            }

            return BodyIndex.None;
        }
    }
}
