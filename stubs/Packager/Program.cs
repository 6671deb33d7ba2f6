// Stand-in for the packager executable (PackagerRunner.PackagerFileName) that PackagerRunner.Run
// starts. It takes the same arguments, decodes the two UTF-8 Base64 paths and writes the input
// encrypted with AES under a key derived from the -profile parameter.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Packager
{
    static class Program
    {
        static readonly string[] Required =
        {
            "-server_domain", "-profile", "-input_file_utf8_base64_encoded", "-output_file_utf8_base64_encoded"
        };

        static int Main(string[] args)
        {
            var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            var stderr = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true };

            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i + 1 < args.Length; i += 2)
                values[args[i]] = args[i + 1];
            foreach (var name in Required)
            {
                string value;
                if (!values.TryGetValue(name, out value) || value.Trim().Length == 0)
                {
                    stderr.WriteLine("Missing argument " + name + ".");
                    return 2;
                }
            }

            string input = DecodePath(values["-input_file_utf8_base64_encoded"]);
            string output = DecodePath(values["-output_file_utf8_base64_encoded"]);
            if (input.Length == 0 || output.Length == 0)
            {
                stderr.WriteLine("The input and output paths must be UTF-8 Base64.");
                return 2;
            }

            byte[] data;
            try
            {
                data = File.ReadAllBytes(input);
            }
            catch (Exception ex)
            {
                stderr.WriteLine("Cannot read input file " + input + ": " + ex.Message);
                return 3;
            }

            try
            {
                using (var sha = SHA256.Create())
                using (var aes = Aes.Create())
                {
                    aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(values["-profile"]));
                    aes.GenerateIV();
                    using (var encryptor = aes.CreateEncryptor())
                    using (var file = File.Create(output))
                    {
                        file.Write(aes.IV, 0, aes.IV.Length);
                        byte[] cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                        file.Write(cipher, 0, cipher.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                stderr.WriteLine("Cannot write output file " + output + ": " + ex.Message);
                return 4;
            }

            stdout.WriteLine("Encrypted " + input + " to " + output + " for " + values["-server_domain"] + ".");
            return 0;
        }

        static string DecodePath(string base64)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            }
            catch (FormatException)
            {
                return "";
            }
        }
    }
}
