// Stand-in for the iikoFront plug-in API (Resto.Front.Api), written from the plug-in's calls:
// only the types and members that it uses. The host fills PluginContext.
namespace Resto.Front.Api
{
   using System;
   using System.Globalization;
   using Devices;

   /// <summary>
   /// Plug-in that the host creates on load and disposes on unload.
   /// </summary>
   public interface IFrontPlugin : IDisposable
   {
   }

   /// <summary>
   /// The host's services for the plug-in.
   /// </summary>
   public static class PluginContext
   {
      public static ILog Log { get; set; }

      public static IOperationService Operations { get; set; }

      public static INotificationService Notifications { get; set; }

      /// <summary>
      /// What the host does when the plug-in asks it to shut the plug-in down.
      /// </summary>
      public static Action ShutdownRequested { get; set; }

      public static void Shutdown()
      {
         ShutdownRequested?.Invoke();
      }
   }

   public interface ILog
   {
      void Warn(string message);

      void InfoFormat(string format, params object[] args);
   }

   public interface IOperationService
   {
      /// <returns> What unregisters the factory when disposed. </returns>
      IDisposable RegisterScaleFactory(IScaleFactory scaleFactory);

      HostTerminalSettings GetHostTerminalSettings();
   }

   public interface INotificationService
   {
      /// <summary>
      /// New culture (Item1) and UI culture (Item2) of the host terminal.
      /// </summary>
      IObservable<Tuple<CultureInfo, CultureInfo>> CurrentCultureChanged { get; }
   }

   public sealed class HostTerminalSettings
   {
      public CultureInfo Culture { get; set; }

      public CultureInfo UICulture { get; set; }
   }
}

namespace Resto.Front.Api.Attributes
{
   using System;

   [AttributeUsage(AttributeTargets.Class)]
   public sealed class PluginLicenseModuleIdAttribute : Attribute
   {
      public PluginLicenseModuleIdAttribute(int moduleId)
      {
         this.ModuleId = moduleId;
      }

      public int ModuleId { get; }
   }
}

namespace Resto.Front.Api.Exceptions
{
   using System;

   public class LicenseRestrictionException : Exception
   {
      public LicenseRestrictionException(string message) : base(message)
      {
      }
   }

   public class DeviceRegistrationException : Exception
   {
      public DeviceRegistrationException(string message) : base(message)
      {
      }
   }

   public class ExternalOperationFailedException : Exception
   {
      public ExternalOperationFailedException(string message) : base(message)
      {
      }
   }

   public class DeviceNotStartedException : Exception
   {
      public DeviceNotStartedException(string format, params object[] args) : base(string.Format(format, args))
      {
      }
   }
}

namespace Resto.Front.Api.Devices
{
   using System;
   using Data.Device;
   using Data.Device.Results;
   using Data.Device.Settings;

   public interface IScale
   {
      Guid DeviceId { get; }

      string DeviceName { get; }

      DeviceInfo GetDeviceInfo();

      void Start();

      void Stop();

      void Setup(DeviceSettings newSettings);

      void RemoveDevice();

      ScaleWeightResult MeasureWeight();
   }

   public interface IScaleFactory
   {
      string CodeName { get; }

      DeviceSettings DefaultDeviceSettings { get; }

      IScale Create(Guid deviceId, DeviceSettings settings);
   }
}

namespace Resto.Front.Api.Data.Device
{
   using Settings;

   public enum State
   {
      OfflineSetuped,
      Connected
   }

   public sealed class DeviceInfo
   {
      public State State { get; set; }

      public string Comment { get; set; }

      public DeviceSettings Settings { get; set; }
   }
}

namespace Resto.Front.Api.Data.Device.Results
{
   public sealed class ScaleWeightResult
   {
      public ScaleWeightResult(decimal? weight)
      {
         this.Weight = weight;
      }

      public decimal? Weight { get; }
   }
}

namespace Resto.Front.Api.Data.Device.Settings
{
   using System.Collections.Generic;

   public sealed class DeviceSettings
   {
      public string Code { get; set; }

      public List<DeviceSetting> Settings { get; set; }

      public bool Autorun { get; set; }
   }

   public abstract class DeviceSetting
   {
      public string Name { get; set; }

      public string Label { get; set; }
   }

   public sealed class DeviceCustomEnumSetting : DeviceSetting
   {
      public bool IsList { get; set; }

      public List<DeviceCustomEnumSettingValue> Values { get; set; }
   }

   public sealed class DeviceCustomEnumSettingValue
   {
      public string Name { get; set; }

      public string Label { get; set; }

      public bool IsDefault { get; set; }
   }

   public enum DeviceNumberSettingKind
   {
      Text
   }

   public sealed class DeviceNumberSetting : DeviceSetting
   {
      public decimal? Value { get; set; }

      public decimal MinValue { get; set; }

      public decimal MaxValue { get; set; }

      public DeviceNumberSettingKind SettingKind { get; set; }
   }
}
