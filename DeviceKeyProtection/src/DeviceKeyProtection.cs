/*
 * Encrypts or decrypts one base64 line from standard input with Windows DPAPI, scoped to the
 * current user, and writes the base64 result to standard output; exit code 0 means success, 1 any
 * rejected input or exception.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal static class DeviceKeyProtection
{
    private static int Main(string[] args)
    {
        try
        {
            bool protectMode = args.Length == 1 && args[0] == "protect";
            bool unprotectMode = args.Length == 1 && args[0] == "unprotect";
            // Exactly one argument, protect or unprotect, is accepted; anything else exits before
            // reading input.
            if (!protectMode && !unprotectMode)
            {
                return 1;
            }
            var input = Console.ReadLine();
            if (input == null || input.Length > 16384)
            {
                return 1;
            }
            var data = Convert.FromBase64String(input);
            if (data.Length == 0 || data.Length > 8192)
            {
                return 1;
            }
            // Unprotect succeeds only with the entropy used at protect time; a mismatch throws and
            // the catch returns 1.
            var entropy = Encoding.UTF8.GetBytes("ZALNELIN Remote device identity v1");
            var result = protectMode
                ? ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser)
                : ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
            Console.Write(Convert.ToBase64String(result));
            Array.Clear(data, 0, data.Length);
            Array.Clear(result, 0, result.Length);
            return 0;
        }
        catch
        {
            return 1;
        }
    }
}
