/*
 * Runs a synchronization through the shared Engine instance on a fixed timer. The constructor
 * loads config.xml from the executable's folder and decrypts both stored passwords once. Each tick
 * then hands the connection settings, LDAP filter and group to the engine and calls Synchronize,
 * writing its progress messages to the trace source. Start must come before Stop, because Stop
 * disposes the timer that Start creates.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using LdapSynchronizationEngine;

namespace TelroNex
{
    internal class SynchronizationService
    {
        private readonly TimeSpan period = TimeSpan.FromMinutes(10);
        private readonly EngineConfig config;
        private readonly string norvinixPassword;
        private readonly string ldapPassword;
        private Timer timer;
        /// <summary>
        /// Keeps ticks from overlapping when a synchronization runs longer than the period.
        /// </summary>
        private readonly object runLock = new object();
        private readonly TraceSource traceSource;

        public SynchronizationService(TraceSource traceSource)
        {
            this.traceSource = traceSource ?? throw new ArgumentNullException(nameof(traceSource));
            // Read config
            traceSource.TraceEvent(TraceEventType.Information, 8, "Loading config");
            var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "config.xml");
            // Construction fails with ApplicationException when the file is absent, so no service
            // object exists without a config.
            if (!File.Exists(path))
                throw new ApplicationException("Can not found config file '" + path + "'");

            config = EngineConfig.Load(path);

            // Decrypt passwords
            traceSource.TraceEvent(TraceEventType.Information, 8, "Restore passwords");
            // Both passwords are decrypted once here and reused on every tick.
            norvinixPassword = Engine.Instance.DecryptPassword(config.NorvinixPassword);
            ldapPassword = Engine.Instance.DecryptPassword(config.LdapPassword);

            traceSource.TraceEvent(TraceEventType.Information, 8, "Initialization complete");
        }

        /// <summary>
        /// Runs on a thread-pool thread; connection settings are applied again on every tick before
        /// synchronizing. A tick that comes while the last run still goes on is skipped.
        /// </summary>
        private void TimerCallback(object state)
        {
            // TryEnter without a timeout returns at once, so an overlapping tick is dropped rather
            // than queued.
            if (!Monitor.TryEnter(runLock))
                return;
            try
            {
                Engine.Instance.SetLdapConnectionParams(config.LdapServer, config.LdapPort, config.LdapLogin, ldapPassword,
                    config.LdapAuthType, config.LdapSsl, config.LdapBaseDN);
                Engine.Instance.SetNorvinixConnectionParams(config.NorvinixServer, config.NorvinixLogin, norvinixPassword);
                Engine.Instance.SetLdapFilter(config.LdapFilter);
                Engine.Instance.SetNorvinixGroup(config.NorvinixGroup);
                Engine.Instance.Synchronize((string message) =>
                {
                    traceSource.TraceEvent(TraceEventType.Information, 8, "Synchronize Engine: " + message);
                });
            }
            finally
            {
                // Runs even when the engine throws, so the next tick isn't blocked forever.
                Monitor.Exit(runLock);
            }
        }

        public void Start(string[] args)
        {
            traceSource.TraceEvent(TraceEventType.Information, 8, "Start");
            traceSource.TraceEvent(TraceEventType.Information, 8,  string.Format("Synchronization period {0}", period));
            // The due time equals the period, so the first run comes ten minutes after Start and
            // then every ten minutes, not at once.
            timer = new Timer(TimerCallback, null, period, period);
        }

        public void Stop()
        {
            traceSource.TraceEvent(TraceEventType.Information, 8, "Stop");
            // Dispose stops further ticks but doesn't wait for a callback already running, which
            // may still be synchronizing when Stop returns.
            timer.Dispose();
        }
    }


}
