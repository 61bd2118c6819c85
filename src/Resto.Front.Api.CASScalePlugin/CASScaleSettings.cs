/*
 * Describes the scale's configurable settings and reads their chosen values. The public static
 * Default fields define each setting with its name, localized label and value list, and the
 * factory gathers them by reflection as the default configuration. Each instance property finds
 * the setting with the matching Name in the wrapped DeviceSettings. The internal Get methods take
 * the label of the first entry marked IsDefault and turn it into an int. They fall back to a fixed
 * value when the setting, that entry or a parseable number is missing.
 */
namespace Resto.Front.Api.CASScalePlugin
{
   using System.Collections.Generic;
   using System.Globalization;
   using System.Linq;
   using Data.Device.Settings;
   using Resources;

   public class CASScaleSettings
   {
      #region <i> Public: fields and properties </i>

      #region {settings}

      /// <summary>
      /// Подключение к устройству 
      /// </summary>
      public DeviceCustomEnumSetting DeviceConnectionChoiceSetting => this.GetSetting<DeviceCustomEnumSetting>("DeviceConnectionChoiceSetting");

      /// <summary>
      /// Offers a single RS232 choice and is not a multi-value list.
      /// </summary>
      public static readonly DeviceCustomEnumSetting DefaultDeviceConnectionChoiceSetting = new DeviceCustomEnumSetting
      {
         Name     = "DeviceConnectionChoiceSetting",
         Label    = CASScaleLocalResources.ResourceManager.GetString("DeviceConnectionChoiceSettingText", CultureInfo.CurrentCulture),
         IsList          = false,
         Values   = new List<DeviceCustomEnumSettingValue>
         {
            new DeviceCustomEnumSettingValue { Name = "RS232",   IsDefault = true , Label = "RS232" },
         }
      };

      /// <summary>
      /// Список COM-портов
      /// </summary>
      public DeviceCustomEnumSetting ListComPortSetting => this.GetSetting<DeviceCustomEnumSetting>("ListComPortSetting");

      /// <summary>
      /// Values are COM1 to COM50, with COM1 preselected.
      /// </summary>
      public static readonly DeviceCustomEnumSetting DefaultListComPortSetting = new DeviceCustomEnumSetting
      {
         Name    = "ListComPortSetting",
         Label   = CASScaleLocalResources.ResourceManager.GetString("ListComPortSettingText", CultureInfo.CurrentCulture),
         IsList  = true,
         Values  = GetComPorts()
      };

      /// <summary>
      /// Список Baudrates
      /// </summary>
      public DeviceCustomEnumSetting ListBaudRateSetting => this.GetSetting<DeviceCustomEnumSetting>("ListBaudRateSetting");

      /// <summary>
      /// Ten rates from 300 to 115200, with 9600 preselected.
      /// </summary>
      public static readonly DeviceCustomEnumSetting DefaultListBaudRateSetting = new DeviceCustomEnumSetting
      {
         Name    = "ListBaudRateSetting",
         Label   = CASScaleLocalResources.ResourceManager.GetString("ListBaudRateSettingText", CultureInfo.CurrentCulture),
         IsList  = true,
         Values  = GetBaudrates()
      };

      /// <summary>
      /// Id весов
      /// </summary>
      public DeviceCustomEnumSetting ListScaleNumSetting => this.GetSetting<DeviceCustomEnumSetting>("ListScaleNumSetting");

      /// <summary>
      /// Scale numbers 1 to 99, with 1 preselected; the chosen number is sent to the scale as a
      /// one-byte request.
      /// </summary>
      public static readonly DeviceCustomEnumSetting DefaultListScaleNumSetting = new DeviceCustomEnumSetting
      {
         Name    = "ListScaleNumSetting",
         Label   = CASScaleLocalResources.ResourceManager.GetString("ListScaleNumSettingText", CultureInfo.CurrentCulture),
         IsList  = true,
         Values  = GetScaleNums()
      };


      /// <summary>
      /// Таймаут COM-порта
      /// </summary>
      public DeviceNumberSetting ReadPortTimeOutSetting => this.GetSetting<DeviceNumberSetting>("ReadPortTimeOutSetting");

      /// <summary>
      /// DefaultReadPortTimeOut is a const, so its 5000 is available here whatever the order of
      /// static field initialization.
      /// </summary>
      public static readonly DeviceNumberSetting DefaultReadPortTimeOutSetting = new DeviceNumberSetting
      {
         Name        = "ReadPortTimeOutSetting",
         Value       = DefaultReadPortTimeOut,
         Label       = CASScaleLocalResources.ResourceManager.GetString("ReadPortTimeOutSettingText", CultureInfo.CurrentCulture),
         MaxValue    = int.MaxValue,
         MinValue    = 1,
         SettingKind = DeviceNumberSettingKind.Text
      };

      #endregion

      #endregion

      #region <i> Public: methods </i>

      /// <summary>
      /// Конструктор класса настроек весового устройства.
      /// </summary>
      /// <param name="settings"> Настройки весового устройства. </param>
      public CASScaleSettings(DeviceSettings settings)
      {
         // Only the reference is kept, so each property lookup searches the current contents of
         // this settings object.
         this.deviceSettings = settings;
      }

      #endregion

      #region <i> Internal: methods </i>

      internal int GetBaudRateSetting()
      {
         // If the setting, its values or a selected entry is missing, the text falls back to
         // "9600"; a label such as "19200" parses to 19200.
         string baudRate = this.ListBaudRateSetting?.Values
                             ?.FirstOrDefault(cp => cp.IsDefault)?.Label
                         ?? "9600";
         int baudRateInt;

         if (!int.TryParse(baudRate, out baudRateInt))
         {
            baudRateInt = 9600;
         }

         return baudRateInt;
      }

      internal int GetPortSetting()
      {
         // Labels run from "COM1" to "COM50". "COM7" has length 4 and loses its prefix, giving 7;
         // a bare "COM" is not stripped, fails to parse and gives 1.
         string comPort = this.ListComPortSetting?.Values?.FirstOrDefault(cp => cp.IsDefault)?.Label ?? "1";

         if (comPort.Length > 3 && comPort.StartsWith("COM"))
         {
            comPort = comPort.Substring(3);
         }

         int comPortInt;

         if (!int.TryParse(comPort, out comPortInt))
         {
            comPortInt = 1;
         }

         return comPortInt;
      }

      internal int GetReadPortTimeOutSetting()
      {
         int timeOut = DefaultReadPortTimeOut;
         // A null value returns the 5000 default.
         decimal? setting = this.ReadPortTimeOutSetting.Value;

         if (setting == null)
         {
            return timeOut;
         }

         try
         {
            // The decimal is rounded to the nearest integer with ties to even, so 2.5 gives 2; a
            // value outside int range throws, and the 5000 default is kept.
            timeOut = System.Convert.ToInt32(setting);
         }
         catch
         {
            // ignored
         }

         return timeOut;
      }

      internal int GetScaleNumSetting()
      {
         // Label "12" gives 12, while a missing selection or an unparseable label gives 1.
         string scaleId = this.ListScaleNumSetting?.Values?.FirstOrDefault(cp => cp.IsDefault)?.Label ?? "1";

         int scaleIdInt;

         if (!int.TryParse(scaleId, out scaleIdInt))
         {
            scaleIdInt = 1;
         }

         return scaleIdInt;
      }

      #endregion

      #region <i> Private: fields and methods </i>

      #region {settings}

      /// <summary>
      /// Настройки весового устройства.
      /// </summary>
      private readonly DeviceSettings deviceSettings;

      #endregion

      /// <summary>
      /// Default timeout in milliseconds, which InitializeSerialPort halves. It is private, so the
      /// factory's reflection over public static fields does not pick it up.
      /// </summary>
      const int DefaultReadPortTimeOut = 5000;

      private static List<DeviceCustomEnumSettingValue> GetBaudrates()
      {
         List<DeviceCustomEnumSettingValue> values = new List<DeviceCustomEnumSettingValue>();
         List<string> baudrates = new List<string> { "300", "600", "1200", "2400", "9600", "14400", "19200", "38400", "57600", "115200" };

         foreach (string baudrate in baudrates)
         {
            values.Add(new DeviceCustomEnumSettingValue
            {
               IsDefault = baudrate.Equals("9600"),
               Label = baudrate ?? "",
               Name  = baudrate ?? ""
            });
         }

         return values;
      }

      private static List<DeviceCustomEnumSettingValue> GetComPorts()
      {
         List<DeviceCustomEnumSettingValue> ports = new List<DeviceCustomEnumSettingValue>();
         
         // i runs from 1 to 50.
         for (int i = 1; i < 51; i++)
         {
            ports.Add(new DeviceCustomEnumSettingValue
            {
               IsDefault = false,
               Label     = $"COM{i}",
               Name      = $"COM{i}"
            });
         }

         // COM1 is preselected after the loop, so exactly one entry is the default.
         ports[0].IsDefault = true;

         return ports;
      }

      private static List<DeviceCustomEnumSettingValue> GetScaleNums()
      {
         List<DeviceCustomEnumSettingValue> scales = new List<DeviceCustomEnumSettingValue>();

         for (int i = 1; i < 100; i++)
         {
            scales.Add(new DeviceCustomEnumSettingValue
            {
               IsDefault   = false,
               Label = i.ToString(),
               Name = i.ToString()
            });
         }

         // Number 1 is preselected after the loop, so exactly one entry is the default.
         scales[0].IsDefault = true;

         return scales;
      }


      /// <summary>
      /// Returns null when no setting has this name; a setting with this name but another type
      /// makes the cast throw InvalidCastException.
      /// </summary>
      private T GetSetting<T>(string name) where T : DeviceSetting
      {
         return (T)this.deviceSettings.Settings.FirstOrDefault(setting => setting.Name == name);
      }

      #endregion
   }
}
