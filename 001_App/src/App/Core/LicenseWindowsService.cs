/*
 * Adapts the license host to Topshelf's start and stop callbacks. Start prepares the stored
 * license files, generates a server configuration and runs the host's startup chain. It keeps the
 * host so that Stop can dispose it.
 */
using System.ServiceProcess;
using DistributedLicense;
using DistributedLicense.Configuration;
using Swan;
using Topshelf;

namespace App.Core
{
    using DistributedLicense.License;
    using System;
    using App.Resources;
    using Serilog;
    using Serilog.Events;

    internal class LicenseWindowsService : Topshelf.ServiceControl
    {
        private readonly ApplicationConfiguration appConfig;
        private LicenseHost licenseHost;

        public LicenseWindowsService(ApplicationConfiguration applicationConfiguration)
        {
            appConfig = applicationConfiguration;
        }

        public bool Start(HostControl hostControl)
        {
            // Migration and renumbering both run before LoadLicenses is called in the chain below,
            // so loading reads the files after these steps.
            LicenseStorage.MigrateLicenseFiles(appConfig.AppTitle);

            LicenseStorage.RenumberLicenseFiles(appConfig.AppTitle);

            ServerConfiguration serverConfiguration = ServerConfiguration.Generate();

            // Order matters: logging is configured first so the later steps can log, and
            // StartServer must come before StartDiscovery, which uses the port StartServer chose.
            licenseHost = new LicenseHost(appConfig, serverConfiguration)
                .ConfigureLogging(StringTable.GetString20() + appConfig.Version + StringTable.GetString21())
                .VerifyLicenseFiles()
                .ReportLicenses(LicenseStorage.LoadLicenses(appConfig.AppTitle))
                .RecoverPasswordFile()
                .StartScheduler()
                .StartServer()
                .StartDiscovery();

            // Returns true whenever it gets here; a failing step throws out of Start instead.
            return true;
        }

        public bool Stop(HostControl hostControl)
        {
            // Requires that Start has assigned licenseHost.
            licenseHost.Dispose();

            return true;
        }
    }
}
