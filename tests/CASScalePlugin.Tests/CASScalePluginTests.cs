namespace CASScalePlugin.Tests
{
   using System;
   using System.Collections.Generic;
   using System.Globalization;
   using System.IO;
   using System.Linq;
   using CasScale;
   using FrontHost;
   using Resto.Front.Api;
   using Resto.Front.Api.CASScalePlugin;
   using Resto.Front.Api.CASScalePlugin.Resources;
   using Resto.Front.Api.Data.Device;
   using Resto.Front.Api.Data.Device.Settings;
   using Resto.Front.Api.Devices;
   using Resto.Front.Api.Exceptions;
   using Xunit;

   public class PluginTests
   {
      [Fact]
      public void Start_TakesHostCulture_RefusedByLicence_WarnsAndAsksShutdown()
      {
         // With both cultures set to ru-RU, the host's GetHostTerminalSettings reports ru-RU, and
         // the test expects the plug-in to copy it into DefaultThreadCurrentUICulture.
         CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("ru-RU");
         // Host must be built before the plug-in, because its constructor fills PluginContext,
         // including the Log that takes the warning and the ShutdownRequested that sets
         // ShutdownAsked.
         Host host = new Host();
         StringWriter console = new StringWriter();
         TextWriter output = Console.Out;
         // ConsoleLog writes to Console.Out, so capturing it here collects the plug-in's WARN
         // line.
         Console.SetOut(console);
         CultureInfo taken;

         try
         {
            new Resto.Front.Api.CASScalePlugin.CASScalePlugin().Dispose();
            // Read inside try, before the finally block clears it.
            taken = CultureInfo.DefaultThreadCurrentUICulture;
         }
         finally
         {
            Console.SetOut(output);
            // These defaults are process-wide and would carry ru-RU into the threads of other
            // tests; null returns them to the system culture.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = null;
         }

         Assert.Contains("WARN Licence module 21056101 is not licensed", console.ToString());
         Assert.True(host.ShutdownAsked);
         Assert.Equal("ru-RU", taken.Name);
      }
   }

   public class SettingsTests
   {
      [Fact]
      public void Factory_OffersDefaultSettings()
      {
         // The factory alone gives the default settings, without a host or licence check.
         DeviceSettings settings = new CASScaleFactory().DefaultDeviceSettings;
         CASScaleSettings scaleSettings = new CASScaleSettings(settings);

         Assert.Equal("CAS PDS15/NT-200", settings.Code);
         Assert.Equal(
            new[] { "DeviceConnectionChoiceSetting", "ListBaudRateSetting", "ListComPortSetting", "ListScaleNumSetting", "ReadPortTimeOutSetting" },
            settings.Settings.Select(setting => setting.Name).OrderBy(name => name));
         // Each label is the resource string named after the setting plus Text, e.g.
         // ListComPortSetting gives ListComPortSettingText.
         Assert.All(settings.Settings, setting => Assert.Equal(Scale.Text(setting.Name + "Text"), setting.Label));
         // Defaults: COM1, 9600 baud, scale number 1 and a 5000 ms read timeout.
         Assert.Equal(1, scaleSettings.GetPortSetting());
         Assert.Equal(9600, scaleSettings.GetBaudRateSetting());
         Assert.Equal(1, scaleSettings.GetScaleNumSetting());
         Assert.Equal(5000, scaleSettings.GetReadPortTimeOutSetting());
      }

      [Fact]
      public void Settings_TakeTheValueMarkedDefault_ElseFallBack()
      {
         // The labels COM12 and 42 give port 12 and scale number 42; the timeout comes from
         // DeviceNumberSetting.Value, 2000.
         CASScaleSettings chosen = new CASScaleSettings(Scale.Settings(12, 42));
         // Labels that are not COM plus a number, or not a number, and a timeout with no Value
         // fall back to the defaults instead of throwing.
         CASScaleSettings unparsable = new CASScaleSettings(new DeviceSettings
         {
            Settings = new List<DeviceSetting>
            {
               Scale.Choice("ListComPortSetting", "USB"),
               Scale.Choice("ListBaudRateSetting", "fast"),
               Scale.Choice("ListScaleNumSetting", "first"),
               new DeviceNumberSetting { Name = "ReadPortTimeOutSetting" }
            }
         });
         // An empty list gives the same defaults for port, baud rate and scale number.
         CASScaleSettings missing = new CASScaleSettings(new DeviceSettings { Settings = new List<DeviceSetting>() });

         Assert.Equal(new[] { 12, 42, 2000 }, new[] { chosen.GetPortSetting(), chosen.GetScaleNumSetting(), chosen.GetReadPortTimeOutSetting() });
         Assert.Equal(new[] { 1, 9600, 1, 5000 }, new[] { unparsable.GetPortSetting(), unparsable.GetBaudRateSetting(), unparsable.GetScaleNumSetting(), unparsable.GetReadPortTimeOutSetting() });
         Assert.Equal(new[] { 1, 9600, 1 }, new[] { missing.GetPortSetting(), missing.GetBaudRateSetting(), missing.GetScaleNumSetting() });
      }
   }

   /// <summary>
   /// Devices behind the licence: the factory created directly, the log as the stand-in host sets it.
   /// </summary>
   public class Scale
   {
      /// <summary>
      /// xUnit builds a new instance for each test, so each test gets a fresh factory, and the
      /// constructor sets PluginContext.Log again before the test runs.
      /// </summary>
      protected readonly IScaleFactory Factory = new CASScaleFactory();

      public Scale()
      {
         PluginContext.Log = new ConsoleLog();
      }

      /// <summary>
      /// The single value marked IsDefault carries the choice in its Label and leaves Name null, so
      /// the settings are shown to be read from the label.
      /// </summary>
      public static DeviceCustomEnumSetting Choice(string name, string label)
      {
         return new DeviceCustomEnumSetting { Name = name, Values = new List<DeviceCustomEnumSettingValue> { new DeviceCustomEnumSettingValue { Label = label, IsDefault = true } } };
      }

      /// <summary>
      /// ListBaudRateSetting is left out, so the baud rate falls back to 9600; autorun decides
      /// whether the created device starts at once.
      /// </summary>
      public static DeviceSettings Settings(int comPort, int scaleNumber, bool autorun = true)
      {
         return new DeviceSettings
         {
            Autorun = autorun,
            Settings = new List<DeviceSetting>
            {
               Choice("ListComPortSetting", "COM" + comPort),
               Choice("ListScaleNumSetting", scaleNumber.ToString()),
               new DeviceNumberSetting { Name = "ReadPortTimeOutSetting", Value = 2000 }
            }
         };
      }

      public static string Text(string name)
      {
         // ResourceManager.GetString gives null for a name that is not in the resources.
         return CASScaleLocalResources.ResourceManager.GetString(name);
      }
   }

   public class DeviceTests : Scale
   {
      [Fact]
      public void Device_StartsStopsAndReportsState()
      {
         Assert.Throws<ArgumentNullException>(() => this.Factory.Create(Guid.NewGuid(), null));
         DeviceSettings settings = Settings(21, 1);
         // No CasScale is on COM21 here, yet with autorun the device reports Connected, so
         // starting does not wait for a scale to answer.
         IScale device = this.Factory.Create(Guid.NewGuid(), settings);

         Assert.Equal(State.Connected, device.GetDeviceInfo().State);
         // GetDeviceInfo hands back the same settings object that was passed in, not a copy.
         Assert.Same(settings, device.GetDeviceInfo().Settings);
         device.Stop();
         Assert.Equal(State.OfflineSetuped, device.GetDeviceInfo().State);
         device.Start();
         Assert.Equal(State.Connected, device.GetDeviceInfo().State);
         device.RemoveDevice();
      }

      [Fact]
      public void Setup_NewSettingsServeTheNextWeighing()
      {
         // Two scales on separate links, each answering only to its own number.
         using (CasScale first = new CasScale(21, 1) { Weight = 1.5M })
         using (CasScale second = new CasScale(23, 7) { Weight = 2.25M })
         {
            IScale device = this.Factory.Create(Guid.NewGuid(), Settings(21, 1));
            Assert.Equal(1.5M, device.MeasureWeight().Weight);

            // Setup moves the device to COM23 and scale number 7, and it stays Connected; the next
            // weighing reads 2.25 from the second scale instead of 1.5.
            device.Setup(Settings(23, 7));

            Assert.Equal(2.25M, device.MeasureWeight().Weight);
            Assert.Equal(State.Connected, device.GetDeviceInfo().State);
            Assert.Throws<ArgumentNullException>(() => device.Setup(null));
         }
      }

      [Fact]
      public void MeasureWeight_ReturnsTheWeightThatTheScaleSent()
      {
         // The device is created before its scale exists, so the port matters only when weighing.
         IScale device = this.Factory.Create(Guid.NewGuid(), Settings(21, 3));

         using (CasScale scale = new CasScale(21, 3) { Weight = 1.234M })
         {
            Assert.Equal(1.234M, device.MeasureWeight().Weight);
            scale.Weight = -0.123M;
            Assert.Equal(-0.123M, device.MeasureWeight().Weight);
         }

         // A scale with another number does not answer: no weight, not the last one.
         using (new CasScale(21, 9))
         {
            // The first scale's using block deleted the COM21 link, which is what lets this scale
            // create it again.
            Assert.Null(device.MeasureWeight().Weight);
         }
      }
   }

   public class DeviceErrorTests : Scale
   {
      [Fact]
      public void MeasureWeight_NotStarted()
      {
         // With autorun false the device stays not started; no scale is on COM22, and the
         // not-started error is the one raised.
         IScale device = this.Factory.Create(Guid.NewGuid(), Settings(22, 1, false));

         Assert.Equal(Text("DeviceNotStartedText"), Assert.Throws<DeviceNotStartedException>(() => device.MeasureWeight()).Message);
      }

      [Theory]
      [InlineData("US", 1, "ScalesNotStableText")]
      [InlineData("OL", 1, "ScalesOverloadedText")]
      [InlineData("??", 1, "FailedGetStableFromDeviceText")]
      [InlineData("ST", 0, "ZeroWeight")]
      public void MeasureWeight_FailsWithTheScaleState(string state, int weight, string message)
      {
         // State and weight go into the frame, e.g. 'US,GS,01,   1.000 kg'; weight 0 with ST fails
         // as well.
         using (new CasScale(22, 1) { State = state, Weight = weight })
         {
            IScale device = this.Factory.Create(Guid.NewGuid(), Settings(22, 1));

            // Each state maps to its own resource message, and an unknown code such as ?? gives
            // FailedGetStableFromDeviceText.
            Assert.Equal(Text(message), Assert.Throws<ExternalOperationFailedException>(() => device.MeasureWeight()).Message);
         }
      }

      [Fact]
      public void MeasureWeight_ShortAnswerFails_NextWeighingSucceeds()
      {
         // ShortAnswer cuts the frame to its first 11 characters, 'ST,GS,01,  ': the state and
         // header but no digits.
         using (CasScale scale = new CasScale(22, 1) { Weight = 3M, ShortAnswer = true })
         {
            IScale device = this.Factory.Create(Guid.NewGuid(), Settings(22, 1));

            // A frame without a weight gives ExternalOperationFailedException, not the null weight
            // that comes when no answer arrives.
            Assert.Equal(Text("FailedGetWeightFromDeviceText"), Assert.Throws<ExternalOperationFailedException>(() => device.MeasureWeight()).Message);
            scale.ShortAnswer = false;
            // The failure leaves the device usable, and the next full frame reads 3.
            Assert.Equal(3M, device.MeasureWeight().Weight);
         }
      }
   }
}
