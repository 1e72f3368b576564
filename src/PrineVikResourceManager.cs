/*
 * Exposes one ResourceManager, built once by the static constructor for the base name
 * PrineVik.PrineVikResources in this assembly and then shared by every caller.
 */
namespace PrineVik
{
    using System.Resources;

    /// <summary>
    /// The tray's strings, from PrineVikResources.resx.
    /// </summary>
    class PrineVikResourceManager
    {
        static PrineVikResourceManager()
        {
            Instance = new ResourceManager("PrineVik.PrineVikResources", typeof(PrineVikResourceManager).Assembly);
        }

        public static ResourceManager Instance { get; private set; }
    }
}
