/*
 * A character the player can pick. On top of the body, it builds the display prefab shown in
 * character select (the bundle's display, or a copy of the bundle's model when there is none) and
 * the SurvivorDef that ties body, display, tokens and unlockable together.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace HexcasterMod.Modules.Characters
{
    public abstract class SurvivorBase<T> : CharacterBase<T> where T : SurvivorBase<T>
    {
        public abstract string displayPrefabName { get; }

        // the tokens NAME, DESCRIPTION, OUTRO_FLAVOR and OUTRO_FAILURE are read under this prefix
        public abstract string survivorTokenPrefix { get; }

        public abstract UnlockableDef characterUnlockableDef { get; }

        public abstract GameObject displayPrefab { get; protected set; }

        public override void InitializeCharacter()
        {
            base.InitializeCharacter();

            InitializeDisplayPrefab();

            InitializeSurvivor();
        }

        protected virtual void InitializeDisplayPrefab()
        {
            GameObject displayAsset = assetBundle ? assetBundle.LoadAsset<GameObject>(displayPrefabName) : null;
            if (!displayAsset)
            {
                displayAsset = assetBundle ? assetBundle.LoadAsset<GameObject>(modelPrefabName) : null;
            }
            if (!displayAsset)
            {
                Log.Error($"Couldn't load the display {displayPrefabName} from the asset bundle");
                return;
            }

            displayPrefab = PrefabAPI.InstantiateClone(displayAsset, displayPrefabName, false);

            // the model inside the display is the part that carries the ChildLocator, if any
            if (!displayPrefab.GetComponentInChildren<CharacterModel>(true))
            {
                ChildLocator childLocator = displayPrefab.GetComponentInChildren<ChildLocator>(true);
                SetupCharacterModel(childLocator ? childLocator.gameObject : displayPrefab);
            }
        }

        protected virtual void InitializeSurvivor()
        {
            SurvivorDef survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.bodyPrefab = bodyPrefab;
            survivorDef.displayPrefab = displayPrefab;
            survivorDef.primaryColor = characterBodyInfo.bodyColor;

            survivorDef.cachedName = bodyName.Replace("Body", "");
            survivorDef.displayNameToken = survivorTokenPrefix + "NAME";
            survivorDef.descriptionToken = survivorTokenPrefix + "DESCRIPTION";
            survivorDef.outroFlavorToken = survivorTokenPrefix + "OUTRO_FLAVOR";
            survivorDef.mainEndingEscapeFailureFlavorToken = survivorTokenPrefix + "OUTRO_FAILURE";

            survivorDef.desiredSortPosition = characterBodyInfo.sortPosition;
            survivorDef.unlockableDef = characterUnlockableDef;

            Content.AddSurvivorDef(survivorDef);
        }
    }
}
