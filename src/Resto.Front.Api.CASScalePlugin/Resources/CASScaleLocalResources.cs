/*
 * Gives the plug-in's localized strings through one shared ResourceManager built from the
 * resources that belong to this type.
 */
namespace Resto.Front.Api.CASScalePlugin.Resources
{
   using System.Resources;

   /// <summary>
   /// Строки плагина из CASScaleLocalResources.resx.
   /// </summary>
   internal static class CASScaleLocalResources
   {
      public static ResourceManager ResourceManager { get; } = new ResourceManager(typeof(CASScaleLocalResources));
   }
}
