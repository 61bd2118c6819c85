/*
 * Plugin entry point. It applies the terminal's culture, registers the scale factory and
 * subscribes to culture changes, keeping both registrations so Dispose can release them. A license
 * restriction or a failed registration is logged and shuts the plugin down instead of escaping the
 * constructor.
 */
namespace Resto.Front.Api.CASScalePlugin
{
   using System;
   using System.Collections.Generic;
   using System.Globalization;
   using Exceptions;
   using Attributes;

   [PluginLicenseModuleId(21056101)]
   public sealed class CASScalePlugin : IFrontPlugin
   {
      #region <i> Public: methods </i>

      public CASScalePlugin()
      {
         this.subscriptions = new List<IDisposable>();

         // The culture is set before the factory is built, because the factory reads the static
         // settings of CASScaleSettings. Their labels are resolved from resources with
         // CurrentCulture when those fields are initialized.
         this.ReinitializeCultureSubscribe();

         CASScaleFactory factory = new CASScaleFactory();

         try
         {
            this.subscriptions.Add(PluginContext.Operations.RegisterScaleFactory(factory));
            // Each later culture change applies both cultures carried by the notification.
            this.subscriptions.Add(PluginContext.Notifications.CurrentCultureChanged.Subscribe(cultures => this.ReinitializeCultureSubscribe(cultures.Item1, cultures.Item2)));
         }
         catch (LicenseRestrictionException ex)
         {
            PluginContext.Log.Warn(ex.Message);
            PluginContext.Shutdown();
            return;
         }
         catch (DeviceRegistrationException exception)
         {
            PluginContext.Log.InfoFormat("CASScale factory: '{0}' wasn't registered. Reason: {1}", factory.CodeName, exception.Message);
            PluginContext.Shutdown();
            return;
         }

         PluginContext.Log.InfoFormat("CASScale factory: '{0}' was successfully registered", factory.CodeName);
      }

      #endregion

      #region <i> Private: fields and methods </i>

      private readonly List<IDisposable> subscriptions;

      public void Dispose()
      {
         if (this.subscriptions != null)
         {
            foreach (IDisposable subscription in this.subscriptions)
            {
               // The null-conditional call passes over a null entry.
               subscription?.Dispose();
            }
         }
      }

      private void ReinitializeCultureSubscribe(
         CultureInfo culture   = null,
         CultureInfo uiCulture = null
      )
      {
         // When called with no arguments, the host terminal settings supply both cultures.
         if (culture == null && uiCulture == null)
         {
            var hostTerminalSettings = PluginContext.Operations.GetHostTerminalSettings();
            culture = hostTerminalSettings.Culture;
            uiCulture = hostTerminalSettings.UICulture;
         }

         CultureInfo.CurrentCulture = culture;
         CultureInfo.CurrentUICulture = uiCulture;

         // Setting the default thread cultures makes threads created later start with these
         // cultures as well.
         CultureInfo.DefaultThreadCurrentCulture = culture;
         CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
      }

      #endregion
   }
}
