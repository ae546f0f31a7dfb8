/*
 * Takes the proxy mode from the first argument and prints every later address translated.
 */
using System;
using System.Linq;
using Brironix.CloudFactory.Shared.ProxyClient;

ProxyClient.Mode = Enum.Parse<ProxyClientMode>(args[0]);
foreach (string uri in args.Skip(1))
{
    Console.WriteLine(ProxyClient.TranslateUri(uri));
}
