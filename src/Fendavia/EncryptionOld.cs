using System;
using System.IO;
using System.Diagnostics;

namespace Fendavia
{
    /// <summary>
    /// Helper class for encrypting/decrypting files with an external tool
    /// </summary>
    public static class EncryptionOld
    {
        /// <summary>
        /// The EncryptFile and DecryptFile arguments contain their own key text and never read this
        /// constant.
        /// </summary>
        const string key = "KEY_PLACEHOLDER";

        /// <summary>
        /// Encrypt a file with the external encryptor
        /// </summary>
        /// <param name="inputFile">Input file path</param>
        /// <param name="cryptFile">Output file path</param>

        public static void EncryptFile(string inputFile, string cryptFile)
        {

            ProcessStartInfo psi = new ProcessStartInfo();
            // The whole argument is wrapped in one pair of quotes, so the tool gets one
            // semicolon-separated argument; a semicolon inside a path would shift the fields.
            psi.Arguments = "\"E;" + inputFile + ";" + cryptFile + ";ENCRYPTION_KEY_PLACEHOLDER\"";
            // The tool is looked up in the current working directory, so it is found only when
            // that directory holds it.
            psi.FileName = Path.Combine(Directory.GetCurrentDirectory(),"CalratroEnc.exe");
            Process p = new Process();
            p.StartInfo = psi;
            // A tool that is missing or cannot start throws here, and the caller sees it.
            p.Start();
            // 360000 ms is six minutes.
            p.WaitForExit(360000);
            if (!p.HasExited)
            {
                p.Kill();
            }
        }

        public static void DecryptFile(string inputFile, string decryptedFile)
        {

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.Arguments = "\"D;" + inputFile + ";" + decryptedFile + ";ENCRYPTION_KEY_PLACEHOLDER\"";
            psi.FileName = Path.Combine(Directory.GetCurrentDirectory(), "CalratroEnc.exe");
            Process p = new Process();
            p.StartInfo = psi;
            p.Start();
            p.WaitForExit(360000);
            if (!p.HasExited)
            {
                p.Kill();
            }
        }
    }
}
