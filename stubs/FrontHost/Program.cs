// Stand-in for iikoFront, the host program: it fills PluginContext (a console log, this machine's
// current culture as the host terminal's, culture changes that it would raise), creates the plug-in,
// disposes it when it asks for shutdown or at exit. Its RegisterScaleFactory stands for the licence
// server too and always refuses.
namespace FrontHost
{
   using System;
   using System.Globalization;
   using System.Reactive.Subjects;
   using System.Reflection;
   using Resto.Front.Api;
   using Resto.Front.Api.Attributes;
   using Resto.Front.Api.CASScalePlugin;
   using Resto.Front.Api.Devices;
   using Resto.Front.Api.Exceptions;

   public sealed class ConsoleLog : ILog
   {
      public void Warn(string message)
      {
         Console.WriteLine("WARN " + message);
      }

      public void InfoFormat(string format, params object[] args)
      {
         Console.WriteLine("INFO " + string.Format(format, args));
      }
   }

   public sealed class Host : IOperationService, INotificationService
   {
      /// <summary>
      /// Culture changes of the host terminal, raised by the host.
      /// </summary>
      public readonly Subject<Tuple<CultureInfo, CultureInfo>> CultureChanges = new Subject<Tuple<CultureInfo, CultureInfo>>();

      public bool ShutdownAsked { get; private set; }

      public IObservable<Tuple<CultureInfo, CultureInfo>> CurrentCultureChanged => this.CultureChanges;

      public Host()
      {
         PluginContext.Log = new ConsoleLog();
         PluginContext.Operations = this;
         PluginContext.Notifications = this;
         PluginContext.ShutdownRequested = () => this.ShutdownAsked = true;
      }

      public HostTerminalSettings GetHostTerminalSettings()
      {
         return new HostTerminalSettings { Culture = CultureInfo.CurrentCulture, UICulture = CultureInfo.CurrentUICulture };
      }

      /// <summary>
      /// The licence server: the plug-in's licence module is never licensed here.
      /// </summary>
      public IDisposable RegisterScaleFactory(IScaleFactory scaleFactory)
      {
         int moduleId = typeof(CASScalePlugin).GetCustomAttribute<PluginLicenseModuleIdAttribute>().ModuleId;
         throw new LicenseRestrictionException($"Licence module {moduleId} is not licensed: scale factory '{scaleFactory.CodeName}' is not registered");
      }

      public static void Main()
      {
         Host host = new Host();
         Console.WriteLine("Host terminal culture: '{0}'", CultureInfo.CurrentCulture.Name);

         using (new CASScalePlugin())
         {
            Console.WriteLine(host.ShutdownAsked ? "Plug-in asked for shutdown" : "Plug-in is running");
         }

         Console.WriteLine("Plug-in disposed");
      }
   }
}
