/*
 * Announces one DNS-SD service through the Avahi daemon on the system D-Bus. It asks Avahi for the
 * host name, creates an entry group, adds the service and commits it; any failure is only logged.
 */
using AutomaticHekControl.DBus.Avahi;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Tmds.DBus;

namespace AutomaticHekControl
{
    public class AvahiServicePublisher : BackgroundService
    {
        private readonly ILogger<AvahiServicePublisher> logger;

        public AvahiServicePublisher(ILogger<AvahiServicePublisher> logger)
        {
            this.logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                logger.LogInformation("Registering with avahi");
                var conn = Connection.System;

                var avahi = conn.CreateProxy<IServer>("org.freedesktop.Avahi", "/");
                var hostname = await avahi.GetHostNameAsync();
                logger.LogInformation("Using hostname {}", hostname);

                // Avahi returns the object path of a new, empty group, and nothing is announced
                // until that group is committed.
                var entryGroupPath = await avahi.EntryGroupNewAsync();
                var entryGroup = conn.CreateProxy<IEntryGroup>("org.freedesktop.Avahi", entryGroupPath);
                // -1 leaves interface and protocol unspecified, so Avahi picks them; the record
                // targets this host on port 5000 with no TXT data.
                await entryGroup.AddServiceAsync(-1, -1, 0, "EVVAZO Gate", "_agisgate._tcp", "local", hostname + ".local", 5000, new byte[][] { });
                await entryGroup.CommitAsync();

                logger.LogInformation("Service registered with avahi");
            } catch (Exception e)
            {
                // Failures such as no reachable Avahi daemon end the task with a warning, not an
                // exception.
                logger.LogWarning(e, "Failed to register service with avahi");
            }
        }
    } 
}
