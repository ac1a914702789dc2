// The README's example: settings and a certificate read the way an application reads them.
using System;
using Microsoft.AzureEnterpriseBilling.Configuration;

Console.WriteLine("Key Vault secret:     " + (string)AppConfiguration.Get("ExampleSecret"));
Console.WriteLine("appSettings:          " + (string)AppConfiguration.Get("ExampleSetting"));
Console.WriteLine("Environment variable: " + (string)AppConfiguration.Get("Example:FromEnvironment"));
Console.WriteLine("Typed (int):          " + AppConfiguration.Get<int>("ExampleRetries").Result);
Console.WriteLine("Multi-value:          " + string.Join(" | ", AppConfiguration.Current.GetValuesOrDefault("ExampleRegions", new InputConfigurationOptions())));
var certificate = AppCertificates.GetCertificate("ExampleCert");
Console.WriteLine("Certificate:          " + certificate?.Subject + " " + certificate?.Thumbprint);
