/*
 * The content pack provider that hands everything collected in Content to the game. Initialize
 * registers it with the game's ContentManager, which asks for the pack while it loads its own
 * content: the lists are copied into the pack at that point, so they must be filled by then.
 */
using System.Collections;
using RoR2.ContentManagement;

namespace HexcasterMod.Modules
{
    public class ContentPacks : IContentPackProvider
    {
        private readonly ContentPack contentPack = new ContentPack();

        public string identifier => "HexcasterMod";

        // called once from the plugin's Awake
        public void Initialize()
        {
            ContentManager.collectContentPackProviders += ContentManager_collectContentPackProviders;
        }

        private void ContentManager_collectContentPackProviders(ContentManager.AddContentPackProviderDelegate addContentPackProvider)
        {
            addContentPackProvider(this);
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            contentPack.identifier = identifier;

            contentPack.bodyPrefabs.Add(Content.bodyPrefabs.ToArray());
            contentPack.masterPrefabs.Add(Content.masterPrefabs.ToArray());
            contentPack.projectilePrefabs.Add(Content.projectilePrefabs.ToArray());

            contentPack.survivorDefs.Add(Content.survivorDefs.ToArray());
            contentPack.unlockableDefs.Add(Content.unlockableDefs.ToArray());

            contentPack.skillDefs.Add(Content.skillDefs.ToArray());
            contentPack.skillFamilies.Add(Content.skillFamilies.ToArray());
            contentPack.entityStateTypes.Add(Content.entityStates.ToArray());

            contentPack.buffDefs.Add(Content.buffDefs.ToArray());
            contentPack.effectDefs.Add(Content.effectDefs.ToArray());

            contentPack.networkSoundEventDefs.Add(Content.networkSoundEventDefs.ToArray());

            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
