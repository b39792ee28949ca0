using System;
using System.Diagnostics;
using System.IO;

namespace EvvaVan
{
  internal static class EncryptionOld
  {
    private const string key = "KEY_PLACEHOLDER";

    public static void EncryptFile(string inputFile, string cryptFile)
    {
      ProcessStartInfo processStartInfo = new ProcessStartInfo();
      // Quoted as one argument: mode letter, input path, output path and key, separated by
      // semicolons.
      processStartInfo.Arguments = "\"E;" + inputFile + ";" + cryptFile + ";ENCRYPTION_KEY_PLACEHOLDER\"";
      // Resolved against the current working directory, not necessarily the application folder.
      processStartInfo.FileName = Path.Combine(Directory.GetCurrentDirectory(), "CalratroEnc.exe");
      Process process = new Process();
      process.StartInfo = processStartInfo;
      process.Start();
      // 360000 ms is six minutes; a program still running then is killed, possibly leaving a
      // partial output file.
      process.WaitForExit(360000);
      if (!process.HasExited)
        process.Kill();
    }


    public static void DecryptFile(string inputFile, string decryptedFile)
    {
      ProcessStartInfo processStartInfo = new ProcessStartInfo();
      processStartInfo.Arguments = "\"D;" + inputFile + ";" + decryptedFile + ";ENCRYPTION_KEY_PLACEHOLDER\"";
      processStartInfo.FileName = Path.Combine(Directory.GetCurrentDirectory(), "CalratroEnc.exe");
      Process process = new Process();
      process.StartInfo = processStartInfo;
      process.Start();
      process.WaitForExit(360000);
      if (!process.HasExited)
        process.Kill();
    }
  }
}
