// Stand-in for the CAS PDS15/NT-200 scale on RS232: a pseudo-terminal linked as COM<n> in the working
// directory. Each request byte equal to its scale number gets a 22-character frame with the state and
// weight that are set, the sign first (`-  0.123`); a byte for another scale number gets no answer.
namespace CasScale
{
   using System;
   using System.IO;
   using System.Runtime.InteropServices;
   using System.Text;
   using System.Threading;

   public sealed class CasScale : IDisposable
   {
      private const int OpenReadWriteNoControllingTerminal = 2 | 0x100;

      private readonly int master;
      private readonly int slave;
      private readonly string link;
      private readonly byte scaleNumber;

      /// <summary>
      /// Two-letter state: ST stable, US unstable, OL overload, anything else unknown.
      /// </summary>
      public string State { get; set; } = "ST";

      public decimal Weight { get; set; }

      /// <summary>
      /// Send only the first half of the frame.
      /// </summary>
      public bool ShortAnswer { get; set; }

      public CasScale(int comPort, int scaleNumber)
      {
         this.scaleNumber = (byte)scaleNumber;
         this.master = posix_openpt(OpenReadWriteNoControllingTerminal);
         grantpt(this.master);
         unlockpt(this.master);
         string slavePath = Marshal.PtrToStringAnsi(ptsname(this.master));
         // The scale keeps its own end of the line open, so that the device closing the port does not end it.
         this.slave = open(slavePath, OpenReadWriteNoControllingTerminal);
         this.link = "COM" + comPort;
         File.CreateSymbolicLink(this.link, slavePath);
         new Thread(this.Answer) { IsBackground = true }.Start();
      }

      public void Dispose()
      {
         File.Delete(this.link);
         close(this.slave);
         close(this.master);
      }

      private void Answer()
      {
         byte[] request = new byte[1];

         while (read(this.master, request, 1) == 1)
         {
            if (request[0] != this.scaleNumber)
            {
               continue;
            }

            string frame = FormattableString.Invariant($"{this.State},GS,01,{(this.Weight < 0 ? '-' : ' ')}{Math.Abs(this.Weight),7:0.000} kg\r\n");
            byte[] answer = Encoding.ASCII.GetBytes(this.ShortAnswer ? frame.Substring(0, 11) : frame);
            write(this.master, answer, answer.Length);
         }
      }

      [DllImport("libc")] private static extern int posix_openpt(int flags);
      [DllImport("libc")] private static extern int grantpt(int fd);
      [DllImport("libc")] private static extern int unlockpt(int fd);
      [DllImport("libc")] private static extern IntPtr ptsname(int fd);
      [DllImport("libc")] private static extern int open(string path, int flags);
      [DllImport("libc")] private static extern int close(int fd);
      [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
      [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
   }
}
