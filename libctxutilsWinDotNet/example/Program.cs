using System;
using libctxutilsWinDotNet;

// Prints the Socks5Error that each SOCKS5 reply code (decimal or 0x hex) casts to.
foreach (var arg in args)
{
    byte code = arg.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToByte(arg, 16) : byte.Parse(arg);
    Console.WriteLine($"{arg}: {(Socks5Error)code}");
}
