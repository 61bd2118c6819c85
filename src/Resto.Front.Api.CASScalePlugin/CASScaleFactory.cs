/*
 * Creates CASScaleDevice instances for the front application and publishes the scale's default
 * settings. The defaults are collected once in the constructor by reflecting over the public
 * static fields of CASScaleSettings. Every such field must therefore hold a DeviceSetting, or the
 * cast in InitDefaultDeviceSettings throws.
 */
namespace Resto.Front.Api.CASScalePlugin
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Reflection;
   using Data.Device.Settings;
   using Devices;


   internal sealed class CASScaleFactory : IScaleFactory
   {
      #region <i> Public: fields and properties </i>

      /// <summary>
      /// Also used as the Code of the default settings.
      /// </summary>
      private const string ScaleName = "CAS PDS15/NT-200";
      public string CodeName => ScaleName;

      #region {settings}

      public DeviceSettings DefaultDeviceSettings { get; }

      #endregion

      #endregion

      #region <i> Public: methods </i>

      /// <summary>
      /// Конструктор класса фабрики весовых устройств.
      /// </summary>
      public CASScaleFactory()
      {
         this.DefaultDeviceSettings = this.InitDefaultDeviceSettings();
      }

      public IScale Create(Guid deviceId, DeviceSettings settings)
      {
         // Null is rejected here because the CASScaleDevice constructor reads settings.Autorun.
         if (settings == null)
         {
            throw new ArgumentNullException("settings");
         }

         return new CASScaleDevice(deviceId, settings);
      }

      #endregion

      #region <i> Private: methods </i>

      private DeviceSettings InitDefaultDeviceSettings()
      {
         // The list order follows GetFields, which does not guarantee declaration order.
         return new DeviceSettings
         {
            Code = this.CodeName,
            Settings = new List<DeviceSetting>(typeof(CASScaleSettings)
            
               .GetFields(BindingFlags.Static | BindingFlags.Public)
               .Select(info => (DeviceSetting) info.GetValue(null))
            )
         };
      }

      #endregion
   }
}
