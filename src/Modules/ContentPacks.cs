/*
 * Builds the mod's content pack. Initialize creates the effect and projectile prefabs, then
 * subscribes to the content manager's provider collection, which later calls the three async
 * stages in turn. LoadStaticContentAsync copies the static effect, buff and projectile lists into
 * one ContentPack, so registration must finish before loading starts.
 */
using System.Collections;
using RoR2.ContentManagement;

namespace BetterMithrix.Modules
{
    internal class ContentPacks : IContentPackProvider
    {
        public string identifier
        {
            get
            {
                return "com.Renvirix.BetterMithrix";
            }
        }

        internal ContentPack contentPack = new ContentPack();

        public void Initialize()
        {
            Assets.Init();
            Effects.RegisterEffects();
            Projectiles.RegisterProjectiles();
            ContentManager.collectContentPackProviders += ContentManager_collectContentPackProviders;
        }

        private void ContentManager_collectContentPackProviders(ContentManager.AddContentPackProviderDelegate addContentPackProvider)
        {
            addContentPackProvider(this);
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            contentPack.identifier = identifier;

            // Each list is copied as it stands at this moment, so definitions appended after this
            // stage are not in the pack.
            contentPack.effectDefs.Add(Effects.effectDefs.ToArray());
            contentPack.buffDefs.Add(Buffs.buffDefs.ToArray());
            contentPack.projectilePrefabs.Add(Projectiles.projectilePrefabs.ToArray());

            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // The pack filled in the static stage is copied into the loader's output object.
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
