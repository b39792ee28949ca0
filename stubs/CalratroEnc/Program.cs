// Stand-in for the external encryption tool CalratroEnc.exe, which cannot be had here: own code.
// EncryptionOld starts it with one argument, "E;input;output;key" or "D;input;output;key". It
// writes input to output encrypted or decrypted with AES, keyed from the SHA-256 of the key
// text; the random IV stands in front of the encrypted bytes.
using System.IO;
using System.Security.Cryptography;
using System.Text;

static class Program
{
    static void Main(string[] args)
    {
        var a = args[0].Split(';');
        using (var aes = Aes.Create())
        using (var input = File.OpenRead(a[1]))
        using (var output = File.Create(a[2]))
        {
            aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(a[3]));
            if (a[0] == "E")
                output.Write(aes.IV, 0, 16);
            else
            {
                var iv = new byte[16];
                input.Read(iv, 0, 16);
                aes.IV = iv;
            }
            using (var crypto = new CryptoStream(output, a[0] == "E" ? aes.CreateEncryptor() : aes.CreateDecryptor(), CryptoStreamMode.Write))
                input.CopyTo(crypto);
        }
    }
}
