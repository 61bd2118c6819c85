/*
 * Drives a scale on a serial port. Each weight request opens the port, sends the scale number as
 * one byte, and waits for a delay computed from the baud rate. It then reads whatever bytes have
 * arrived and parses a status and a weight from the ASCII reply. Start only marks the device
 * Connected, and MeasureWeight refuses to run until that has happened; the port is configured and
 * opened per measurement in Connect and closed again in Disconnect. GetScaleData resets the public
 * Data, ScaleStatus and Weight properties, and ParseScaleData fills them; every parse failure
 * closes the port before it throws.
 */
namespace Resto.Front.Api.CASScalePlugin
{
   using System;
   using System.Globalization;
   using System.IO.Ports;
   using System.Text;
   using System.Text.RegularExpressions;
   using System.Threading;
   using Resources;
   using Exceptions;
   using Resto.Front.Api.Data.Device;
   using Resto.Front.Api.Data.Device.Results;
   using Resto.Front.Api.Data.Device.Settings;
   using Resto.Front.Api.Devices;

   /// <summary>
   /// Класс виртуального CAS устройства.
   /// </summary>
   internal sealed class CASScaleDevice : IScale
   {
      #region <i> Public: fields and properties </i>

      #region {references to outer objects}

      /// <summary>
      /// Id устройства.
      /// </summary>
      private readonly Guid deviceId;

      /// <summary>
      /// ID устройства.
      /// </summary>
      public Guid DeviceId => this.deviceId;

      #endregion

      #region {settings}

      /// <summary>
      /// Имя устройства.
      /// </summary>
      private const string DeviceFriendlyName = "CAS PDS15/NT-200";

      /// <summary>
      /// Имя устройства.
      /// </summary>
      public string DeviceName => DeviceFriendlyName;

      /// <summary>
      /// Настройки устройства.
      /// </summary>
      private DeviceSettings settings;
      /// <summary>
      /// Typed reader over settings that turns the selected list entries into port number, baud
      /// rate, timeout and scale number; it is rebuilt in Start and Setup so it reads the current
      /// settings object.
      /// </summary>
      private CASScaleSettings casScaleSettings;

      #endregion

      /// <summary>
      /// Последний результат вычисления веса
      /// </summary>
      public decimal? Weight { get; set; }

      /// <summary>
      /// Состояние весов
      /// </summary>
      public ScaleState ScaleStatus { get; set; }

      /// <summary>
      /// Полученая при весах строка
      /// </summary>
      public string Data { get; set; }
      #endregion
      /// <summary>
      /// Состояние весов
      /// </summary>
      public enum ScaleState
      {
         /// <summary>
         /// Unknown is also the value GetScaleData resets to before each measurement, and it stays
         /// when the reply has no two-character status field.
         /// </summary>
         Unknown = 0,
         Stable,
         Unstable,
         Overload
      }
      /// <summary>
      /// Port with lazy initial load
      /// </summary>
      private SerialPort Port
      {
         // Every read of this property opens the port if it is closed, so Exchange and Connect
         // never open it explicitly.
         get
         {
            if (!this.serialPort.IsOpen)
            {
               this.serialPort.Open();
            }

            return this.serialPort;
         }
      }
      /// <summary>
      /// One SerialPort instance, created in the constructor and reconfigured by
      /// InitializeSerialPort before each measurement.
      /// </summary>
      private readonly SerialPort serialPort;
      #region <i> Public: methods </i>

      /// <summary>
      /// Starts as OfflineSetuped; Start sets Connected, Stop resets it, and CheckStarted lets
      /// MeasureWeight run only while it is Connected.
      /// </summary>
      private Resto.Front.Api.Data.Device.State deviceState = Resto.Front.Api.Data.Device.State.OfflineSetuped;

      /// <summary>
      /// Конструктор виртуального весового устройства.
      /// </summary>
      /// <param name="deviceId"> Id устройства. </param>
      /// <param name="settings"> Настройки устройства. </param>
      public CASScaleDevice(Guid deviceId, DeviceSettings settings)
      {
         this.deviceId = deviceId;
         this.settings = settings;
         this.casScaleSettings = new CASScaleSettings(settings);
         this.serialPort = new SerialPort();

         // With Autorun the device is marked started at once, so MeasureWeight works without a
         // separate Start call.
         if (settings.Autorun)
         {
            this.Start();
         }
      }

      /// <summary>
      /// Configures the port from the current settings and opens it through the Port getter, which
      /// throws if the open fails.
      /// </summary>
      public bool Connect()
      {
         int portNumber = this.casScaleSettings.GetPortSetting();
         int readPortTimeOut = this.casScaleSettings.GetReadPortTimeOutSetting();
         int baudRate = this.casScaleSettings.GetBaudRateSetting();

         // Port number 3 becomes "COM3".
         string portName = string.Format("COM{0}", portNumber);
         InitializeSerialPort(portName, baudRate, readPortTimeOut);

         return this.Port.IsOpen;
      }


      /// <summary>
      /// Clears the previous result, so a run that gets no reply leaves Weight null, and
      /// MeasureWeight passes that on.
      /// </summary>
      public void GetScaleData()
      {
         int scaleNumber = this.casScaleSettings.GetScaleNumSetting();
         this.ScaleStatus = ScaleState.Unknown;
         this.Data = string.Empty;
         this.Weight = null;

         // Only an empty reply is retried. A non-empty reply is parsed once, and any parse
         // exception leaves the loop at once. After three empty replies the properties keep their
         // reset values.
         const int attemptsCount = 3;
         for (int attempt = 0; attempt < attemptsCount; attempt++)  // попробовать несколько раз
         {
            // The request is the scale number as a single byte; the settings list offers 1 to 99,
            // which is within byte range.
            byte[] result = this.Exchange(new[] { Convert.ToByte(scaleNumber) }, 1);

            if (result.Length != 0)
            {
               this.ParseScaleData(result);
               break;
            }
         }
      }

      /// <summary>
      /// Writes the request, sleeps for the computed delay, then reads only the bytes already
      /// buffered; it does not wait for a reply still arriving after the delay.
      /// </summary>
      private byte[] Exchange(byte[] requestData, int delayKoef)
      {
         this.Port.Write(requestData, 0, requestData.Length);
         Thread.Sleep(CalculateResponseDelayTime(this.Port.BaudRate, requestData.Length, delayKoef));

         var result = new byte[this.Port.BytesToRead];
         this.Port.Read(result, 0, result.Length);

         return result;
      }

      /// <summary>
      /// Integer arithmetic: at 9600 baud, one byte and coefficient 1, 1000/9600 is 0, delay is
      /// (5+0)*1 = 5, and timeOut is 100+10 = 110 ms. At 300 baud, 1000/300 is 3, which gives 8 and
      /// 116 ms.
      /// </summary>
      private static int CalculateResponseDelayTime(int baudRate, int dataLength, int delayKoef)
      {
         int delay = (5 + (1000 / baudRate)) * dataLength;
         int timeOut = 100 + (delay * 2);

         return delayKoef * timeOut;
      }

      /// <summary>
      /// Decodes the reply as ASCII, keeps its last 22 characters and splits them on commas: field
      /// 0 is the status and field 3 is the weight.
      /// </summary>
      private void ParseScaleData(byte[] data)
      {
         //  1     2 3 4    5 6 7  8 9 101112131415 16 17 18 1920 2122 2324
         // STX SEP S T CR LF U S CR LF   -  0  . 1  2  3  g CR LF ETX
         // 02  2C 53 54  0D 0A 55 53  0D 0A 2D 20 20 30 2E   31 32  33 67  0D 0A 03
         string result = Encoding.ASCII.GetString(data);
         // The raw text is stored and logged before any check, so it is still available when
         // parsing fails.
         Data = result;
         PluginContext.Log.InfoFormat("CAS Scale: recieved data: {0}", Data);

         // A reply shorter than 22 characters closes the port and fails the measurement.
         if (result.Length < 22)
         {
            Dispose();
            throw new ExternalOperationFailedException(CASScaleLocalResources.ResourceManager.GetString("FailedGetWeightFromDeviceText", CultureInfo.CurrentCulture));
         }

         // Extra leading bytes are dropped: a 30-character reply gives pos 8, and Substring(8)
         // keeps the final 22.
         if (result.Length > 22)
         {
            int pos = result.Length - 22;
            result = result.Substring(pos);
         }

         char[] charSeparators = new[] { ',' };
         string[] arrayOfWeightParams = result.Split(charSeparators);

         // A status field whose length is not exactly two is skipped, so ScaleStatus stays Unknown
         // and no exception is thrown.
         if (arrayOfWeightParams.Length != 0)             /// статус весов
         {
            string scaleStatusStr = arrayOfWeightParams[0];
            if (scaleStatusStr.Length == 2)
            {
               this.SetScaleState(scaleStatusStr);
            }
         }

         // With three or fewer fields Weight stays null. When the status field had two characters,
         // SetScaleState has already thrown unless it was ST.
         if (arrayOfWeightParams.Length > 3)            /// взвешенный товар
         {
            string weightStr = arrayOfWeightParams[3];
            if (weightStr.Length > 0)
            {
               this.SetScaleWeight(weightStr);
            }
         }
      }
      #region {} IDevice
      /// <summary>
      /// Получить информацию о текущем состоянии устройства.
      /// </summary>
      /// <returns> Состояние устройства. </returns>
      public DeviceInfo GetDeviceInfo()
      {
         // Reports the state held in deviceState together with the settings in use; the comment
         // text is fixed.
         DeviceInfo info = new DeviceInfo();
         info.State = this.deviceState;
         info.Comment = "Работает";
         info.Settings = this.settings;
         return info;
      }

      /// <summary>
      /// Запускает устройство.
      /// </summary>
      public void Start()
      {
         // Start does not touch the port; it only refreshes the settings reader and marks the
         // device Connected, and any exception is logged rather than rethrown.
         try
         {
            PluginContext.Log.InfoFormat("CAS Scale: starting device '{0} ({1})'", DeviceName, this.deviceId);

            this.casScaleSettings = new CASScaleSettings(this.settings);
            this.deviceState = Resto.Front.Api.Data.Device.State.Connected;

            PluginContext.Log.InfoFormat("CAS Scale: '{0} ({1})' is running", this.DeviceName, this.deviceId);
         }
         catch (Exception ex)
         {
            PluginContext.Log.InfoFormat("CAS Scale: error while starting device device '{0} ({1})': {2}", DeviceName, this.deviceId, ex);
         }
      }

      /// <summary>
      /// Останавливает устройство.
      /// </summary>
      public void Stop()
      {
         // Closes the port if it is open and returns to OfflineSetuped; errors are logged and
         // swallowed, so Setup goes on to Start even if stopping fails.
         PluginContext.Log.InfoFormat("CAS Scale: stopping device {0} ({1})", DeviceName, this.deviceId);
         
         try
         {
            this.Dispose();
            this.deviceState = Resto.Front.Api.Data.Device.State.OfflineSetuped;

            PluginContext.Log.InfoFormat("CAS Scale: {0} ({1}) was stopped", DeviceName, this.deviceId);
         }
         catch (Exception ex)
         {
            PluginContext.Log.InfoFormat("CAS Scale: error while stopping device starting device {0} ({1}): {2}", DeviceName, this.deviceId, ex);
         }
      }

      /// <summary>
      /// Переподключает устройство с новыми настройками.
      /// </summary>
      /// <param name="newSettings"> Новые настройки устройства. </param>
      public void Setup(DeviceSettings newSettings)
      {
         // Null is rejected before Stop, so the running device is left untouched.
         if (newSettings == null)
         {
            throw new ArgumentNullException("newSettings");
         }

         // The order is Stop, swap settings, then Start; the new reader is built from newSettings
         // before either field changes, and Start rebuilds it from this.settings.
         Stop();
         CASScaleSettings newCasScaleSettings = new CASScaleSettings(newSettings);

         this.settings = newSettings;
         this.casScaleSettings = newCasScaleSettings;

         Start();
         PluginContext.Log.InfoFormat("CAS Scale: {0} ({1}) was set up", DeviceName, this.deviceId);
      }

      /// <summary>
      /// Выполняет необходимые действия при удалении устройства.
      /// </summary>
      public void RemoveDevice()
      {
         // Only logs; the port is not closed here.
         PluginContext.Log.InfoFormat("CAS Scale: {0} ({1}) was removed", DeviceName, this.deviceId);
      }

      #endregion

      #endregion

      #region <i> Private: methods </i>

      /// <summary>
      /// Оборудование
      /// </summary>
      public void Disconnect()
      {
         // Same as Dispose: the port is closed and disposed only when it is open.
         this.Dispose();
      }

      public void Dispose()
      {
         // A port that is already closed is left as it is, so a second call, or a call after a
         // parse failure has closed it, does nothing.
         if ((this.serialPort != null) && this.serialPort.IsOpen)
         {
            this.serialPort.Close();
            this.serialPort.Dispose();
         }
      }

      /// <summary>
      /// Full measurement cycle: check started, open, query, close. If GetScaleData throws,
      /// Disconnect is skipped here, but each parse failure path has already closed the port.
      /// </summary>
      public ScaleWeightResult MeasureWeight()
      {
         this.CheckStarted();

         this.Connect();
         this.GetScaleData();
         this.Disconnect();
         PluginContext.Log.InfoFormat("CAS Scale: Weight is {0}, State is {1}", Weight, ScaleStatus);

         // A null Weight, from three empty replies or a missing weight field, is passed to
         // ScaleWeightResult unchanged.
         return new ScaleWeightResult(this.Weight);
      }

      /// <summary>
      /// Throws DeviceNotStartedException unless Start has run since construction or since the last
      /// Stop.
      /// </summary>
      private void CheckStarted()
      {
         if (this.deviceState != Resto.Front.Api.Data.Device.State.Connected)
         {
            throw new DeviceNotStartedException(CASScaleLocalResources.ResourceManager.GetString("DeviceNotStartedText", CultureInfo.CurrentCulture));
         }
      }

      /// <summary>
      /// Установить вес на основании полученной от весов строки.
      /// </summary>
      /// <param name="weightStr"> Строка веса, полученная от весов. </param>
      private void SetScaleWeight(string weightStr)
      {
         /// проверяем является ли weightStr числом
         string decimalStr = Regex.Match(weightStr, @"-? *\d+(\.\d+)?").Value.Replace(" ", string.Empty);
         // The pattern takes the first optional minus sign, spaces, digits and optional fraction,
         // and the spaces are then removed: "-  0.123g" matches "-  0.123", which becomes
         // "-0.123". The invariant culture makes the dot the decimal separator.
         try
         {
            this.Weight = Convert.ToDecimal(decimalStr, CultureInfo.InvariantCulture);
         }
         catch
         {
            // Text with no number that can be converted closes the port and fails the measurement.
            Dispose();
            throw new ExternalOperationFailedException(CASScaleLocalResources.ResourceManager.GetString("FailedGetWeightFromDeviceText", CultureInfo.CurrentCulture));
         }
         // A zero reading fails with its own message; Weight still holds 0 when the exception
         // leaves.
         if (Weight == 0M)
         {
            Dispose();
            throw new ExternalOperationFailedException(CASScaleLocalResources.ResourceManager.GetString("ZeroWeight", CultureInfo.CurrentCulture));
         }
      }

      /// <summary>
      /// Установить состояние весов
      /// </summary>
      /// <param name="state"> Строка состояния, полученная от весов. </param>
      private void SetScaleState(string state)
      {
         // Maps the two-letter code, and any other code becomes Unknown.
         switch (state)
         {
            case "ST":
               this.ScaleStatus = ScaleState.Stable; break;
            case "US":
               this.ScaleStatus = ScaleState.Unstable; break;
            case "OL":
               this.ScaleStatus = ScaleState.Overload; break;
            default:
               this.ScaleStatus = ScaleState.Unknown; break;
         }

         // Only ST returns normally; Unknown, Unstable and Overload each close the port and throw
         // with a separate message.
         if (this.ScaleStatus == ScaleState.Unknown)
         {
            Dispose();
            throw new ExternalOperationFailedException(CASScaleLocalResources.ResourceManager.GetString("FailedGetStableFromDeviceText", CultureInfo.CurrentCulture));
         }
         if (this.ScaleStatus == ScaleState.Unstable)
         {
            Dispose();
            throw new ExternalOperationFailedException(CASScaleLocalResources.ResourceManager.GetString("ScalesNotStableText", CultureInfo.CurrentCulture));
         }
         if (this.ScaleStatus == ScaleState.Overload)
         {
            Dispose();
            throw new ExternalOperationFailedException(CASScaleLocalResources.ResourceManager.GetString("ScalesOverloadedText", CultureInfo.CurrentCulture));
         }
      }

      /// <summary>
      /// Line parameters are 8 data bits, no parity, one stop bit, with DTR and RTS raised.
      /// </summary>
      private void InitializeSerialPort(string portName, int baudRate, int timeout)
      {
         try
         {
            this.serialPort.BaudRate = baudRate;
            this.serialPort.PortName = portName;
            this.serialPort.Parity = Parity.None;
            // Read and write timeouts are half the setting, so 5000 gives 2500 ms. A setting of 0
            // gives 1 ms instead of 0.
            this.serialPort.ReadTimeout = (timeout == 0) ? 1 : timeout / 2;
            this.serialPort.WriteTimeout = (timeout == 0) ? 1 : timeout / 2;
            this.serialPort.DtrEnable = true;
            this.serialPort.RtsEnable = true;
            this.serialPort.StopBits = StopBits.One;
            this.serialPort.DataBits = 8;
         }
         catch
         {
            // A property value the port rejects closes the port and fails with the port name
            // appended to the message.
            Dispose();
            throw new ExternalOperationFailedException(CASScaleLocalResources.ResourceManager.GetString("FailedToInitializePortText", CultureInfo.CurrentCulture) + " " + portName);
         }
      }

      #endregion
   }
}
