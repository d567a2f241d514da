/*
 * Hosts one or more versioned service cores and routes requests and system events to them; each
 * core is loaded into its own application domain from a signed DLL. Start runs a fixed sequence:
 * read bindings, ensure a client certificate, initialize the shared HostManager, load the default
 * core from beside the executable, load the newest ready core under the Cores folder, start a
 * background monitor thread, then start the HTTP server and write a readiness marker. Loaded cores
 * live in a static dictionary keyed by version id and guarded by locking on that dictionary. The
 * monitor thread loads newly created core folders and unloads idle ones, and GetCoreById picks a
 * core by id, falling back to the newest core. Stop tears down in reverse: server first, then
 * every core and its domain.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security;
using System.ServiceProcess;
using BelvoVik.Tac.ClientServices.Common.Core.Native;
using BelvoVik.Tac.ClientServices.HostCore.Config;
using BelvoVik.Tac.ClientServices.HostCore.Http;
using BelvoVik.Tac.ClientServices.HostCore.Utils;
using BelvoVik.Tac.ClientServices.Shared;

namespace BelvoVik.Tac.ClientServices.HostCore
{
    /// <summary>
    /// Instance state (watcher, monitor thread, server, stop flag) belongs to one running engine.
    /// The core registry is static, so the static GetCoreById can reach it without an instance.
    /// </summary>
    internal class CoreManager
    {
        #region Fields

        /// <summary>
        /// Shared with every core through core.Initialize, and given the client certificate path
        /// before any core is created.
        /// </summary>
        private static readonly HostManager HostManager = new HostManager();

        /// <summary>
        /// Loaded cores keyed by version id such as "v2-1-0-5", compared case-insensitively. Every
        /// read or write takes lock(CoreList); the Monitor lock is reentrant, so GetCoreById can
        /// call CreateCore while already holding it.
        /// </summary>
        private static readonly Dictionary<string, CoreHost> CoreList = new Dictionary<string, CoreHost>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Version id to DLL path for every core ever loaded. Entries are never removed, so a core
        /// unloaded for idleness can be reloaded on demand by GetCoreById.
        /// </summary>
        private static readonly Dictionary<string, string> RegisteredCores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled by the FileSystemWatcher callback thread and drained by the monitor thread; both
        /// sides lock on the queue itself.
        /// </summary>
        private static readonly Queue<string> NewCoresDirectories = new Queue<string>();

        internal static readonly TraceSource Log = new TraceSource("HostEventSource");

        /// <summary>
        /// Idle limit in milliseconds: 600 * 1000 = 10 minutes. The check runs only about once a
        /// minute, so a non-default core is unloaded after roughly 10 to 11 minutes without
        /// MarkAccess.
        /// </summary>
        private const int TimeToUnloadCore = 600 * 1000;

        /// <summary>
        /// File name looked up, case-insensitively, beside the executable for the default core and
        /// inside each Cores subfolder for extra cores.
        /// </summary>
        private const string CoreDllFileName = "BelvoVik.Tac.ClientServices.Core.dll";

        /// <summary>
        /// The newest loaded core by IClientServicesCore.Version. It is volatile because the
        /// monitor thread, request handlers and startup all read it.
        /// </summary>
        private static volatile CoreHost _defaultCore;
        private FileSystemWatcher _coresDirectoryWatcher;
        private Thread _globalEventsMonitor;

        private HttpServer _server;

        /// <summary>
        /// Checked between each startup step so that a Stop arriving mid-startup cancels the
        /// remaining steps. The monitor loop also reads it to exit.
        /// </summary>
        private bool _shouldStop;

        #endregion

        #region Class private methods

        /// <summary>
        /// Returns null instead of throwing when the section is missing or has no bindings. Start
        /// turns that null into an InvalidOperationException.
        /// </summary>
        private CsConfiguration ReadConfig()
        {
            CsConfiguration config = new CsConfiguration();

            string infoMessage;

            // Getting the TAC configuration to obtain the URLs and related properties
            TacClientServicesConfigSection tacConfig = TacClientServicesConfigSection.LoadConfig(true);

            // Is the TAC configuration valid?
            if (tacConfig == null)
            {
                infoMessage = "Configuration is either missing or corrupt.";

                // Returning null to signal that the configuration is missing or corrupt
                Log.TraceEvent(TraceEventType.Warning, 0, infoMessage);
                return null;
            }

            // Is the TAC configuration valid?
            if (tacConfig.Bindings == null || tacConfig.Bindings.Count == 0)
            {
                infoMessage = "Binding configuration is either missing or invalid.";

                // Returning null to signal that the URLs are missing or corrupt
                Log.TraceEvent(TraceEventType.Warning, 0, infoMessage);
                return null;
            }

            // Building the required config instance
            config.Bindings = new Collection<string>();

            // Will there be multiple bindings?
            foreach (BindingConfigElement b in tacConfig.Bindings)
            {
                // Each binding element's string form becomes one URL handed to HttpServer.Start.
                config.Bindings.Add(b.ToString());
            }

            return config;
        }

        #endregion

        /// <summary>
        /// A failed certificate or default core ends the process with exit code -1. Failures of
        /// HostManager.Initialize and of extra-core loading are only logged, and startup continues.
        /// </summary>
        public void Start()
        {
            CsConfiguration config = null;

            string readyFilePath = null;

            try
            {
                // ready.dat beside the executable is the readiness marker: deleted here, rewritten
                // with "1" only after the server starts, and deleted again by Stop. If the path
                // cannot be computed, the marker is skipped entirely.
                readyFilePath = Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, "ready.dat");
            }
            catch { }

            if (_shouldStop)
            {
                return;
            }

            if (!string.IsNullOrEmpty(readyFilePath) && File.Exists(readyFilePath))
            {
                try
                {
                    // Removing a stale marker first means nobody watching the file sees "ready"
                    // while this start is still in progress.
                    File.Delete(readyFilePath);
                }
                catch
                { }
            }

            try
            {
                config = ReadConfig();
            }
            catch (Exception ex)
            {
                Log.TraceEvent(TraceEventType.Error, 0, "Failed to read the configuration with the following exception:\n{0}", ex);
            }

            if (_shouldStop)
            {
                return;
            }

            if (config == null)
            {
                // Covers both a null from ReadConfig and an exception thrown inside it, since the
                // catch above leaves config null.
                throw new InvalidOperationException("Unable to locate valid configuration.");
            }

            if (Log.Switch.Level == SourceLevels.Verbose)
            {
                // Showing the configuration only for diagnostic purposes
                string strBindings = null;

                foreach (string s in config.Bindings)
                {
                    // Concatenating onto null yields just the operand, so the first binding starts
                    // the list cleanly.
                    strBindings += s + Environment.NewLine;
                }

                // ReadConfig rejects empty bindings, so the "None!" text appears only if the
                // collection was emptied afterwards.
                strBindings = string.Format("Attempting to bind on the following URL(s):{0}{1}", Environment.NewLine, strBindings ?? "None!");

                // Showing the configuration only for diagnostic purposes
                Log.TraceEvent(TraceEventType.Verbose, 0, strBindings);
            }

            try
            {
                #region Creating client certificate

                // The certificate must exist before HostManager.Initialize and before any core is
                // created, because both rely on HostManager.ClientCertFilePath.
                if (!CreateClientCertificate())
                {
                    Trace.Flush();
                    Environment.Exit(-1);
                }

                if (_shouldStop)
                {
                    return;
                }

                #endregion

                try
                {
                    // Called after the certificate path is set and before the first core receives
                    // HostManager through Initialize.
                    HostManager.Initialize();
                }
                catch (Exception ex)
                {
                    Log.TraceEvent(TraceEventType.Error, 0, "Failed to initialize host manager:\n{0}", ex);
                }

                if (_shouldStop)
                {
                    return;
                }

                #region Startup Core

                // The default core must load before extra cores. The first successful CreateCore
                // sets _defaultCore, and extra cores replace it only when their version is higher.
                if (!StartDefaultCore())
                {
                    Trace.Flush();
                    Environment.Exit(-1);
                }

                if (_shouldStop)
                {
                    return;
                }

                #endregion
            }
            catch (Exception ex)
            {
                Log.TraceEvent(TraceEventType.Error, 0, "Failed to start default core:\n{0}", ex);
                Trace.Flush();
                Environment.Exit(-1);
            }

            if (_shouldStop)
            {
                return;
            }

            try
            {
                #region Startup Extra Cores

                // StartExtraCores returns true unless it throws, and a throw lands in the catch
                // below and is only logged. So this exit branch is reached only if that method
                // changes.
                if (!StartExtraCores())
                {
                    Trace.Flush();
                    Environment.Exit(-1);
                }

                #endregion
            }
            catch (Exception ex)
            {
                Log.TraceEvent(TraceEventType.Error, 0, "Failed to start extra cores:\n{0}", ex);
            }

            if (_shouldStop)
            {
                return;
            }

            #region Global Event Monitor

            // Background thread, so it does not keep the process alive on its own. It polls every
            // 500 ms for new core folders, idle cores and the restart flag.
            _globalEventsMonitor = new Thread(GlobalEventsMonitor);
            _globalEventsMonitor.IsBackground = true;
            _globalEventsMonitor.Start();

            if (_shouldStop)
            {
                return;
            }

            #endregion

            #region Startup Server

            // Creating the server instance
            _server = new HttpServer();

            // The server starts last, so requests arrive only after the default core exists;
            // GetCoreById dereferences _defaultCore without a null check.
            _server.Start(config.Bindings);

            // Sending the message to ensure that client knows that we are working
            Log.TraceEvent(TraceEventType.Verbose, 0, "Client Services engine started successfully.");

            #endregion

            if (!string.IsNullOrEmpty(readyFilePath))
            {
                try
                {
                    // Written only after every step above succeeded or was tolerated; a failed
                    // write is ignored.
                    File.WriteAllText(readyFilePath, "1");
                }
                catch
                { }
            }
        }

        #region Clients authentication and SSL

        /// <summary>
        /// Returns false on any exception, and Start then exits the process. The certificate file
        /// is named after the system id and lives beside the executable.
        /// </summary>
        private bool CreateClientCertificate()
        {
            Log.TraceEvent(TraceEventType.Information, 0, "CoreManager.CreateClientCertificate(). Enter.");

            try
            {
                #region Get Certificate File Name

                string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                string systemId = SystemIdGenerator.GetSystemId();

                string certFile = Path.Combine(exePath, systemId + ".cscrt");

                #endregion

                // A zero-length file counts as missing and is regenerated. An existing file is
                // reused as is, but its access rules are still reapplied.
                if (File.Exists(certFile) && new FileInfo(certFile).Length > 0)
                {
                    EnsureClientCertificateAccess(certFile);

                    HostManager.ClientCertFilePath = certFile;

                    Log.TraceEvent(TraceEventType.Information, 0, "CoreManager.CreateClientCertificate(). Exit. File already exist.");

                    return true;
                }

                // The certificate password is built from a fixed prefix plus the first seven
                // characters of the system id. A system id shorter than seven characters throws
                // inside the loop, which the catch turns into false.
                using (SecureString pass = new SecureString())
                {
                    pass.AppendChar('T');
                    pass.AppendChar('A');
                    pass.AppendChar('C');

                    for (int i = 0; i < 7; i++)
                    {
                        pass.AppendChar(systemId[i]);
                    }

                    // Creating the SSL certificate to be used with the connections
                    SslHelper.GenerateNewCertificate("CN=TAC-CS:" + systemId, certFile, pass);
                }

                // Applied after generation as well as on reuse. Failures are only logged there, so
                // access setup never fails certificate creation.
                EnsureClientCertificateAccess(certFile);

                HostManager.ClientCertFilePath = certFile;

                return true;
            }
            catch (Exception ex)
            {
                Log.TraceEvent(TraceEventType.Error, 0, "CoreManager.CreateClientCertificate(). Error.\n" + ex);
            }

            return false;
        }

        /// <summary>
        /// Wraps FileUtils.ConfigureSecureAccess and swallows its exceptions after logging them.
        /// </summary>
        private void EnsureClientCertificateAccess(string certFileName)
        {
            try
            {
                FileUtils.ConfigureSecureAccess(certFileName);
            }
            catch (Exception ex)
            {
                Log.TraceEvent(TraceEventType.Error, 0, "CoreManager.EnsureClientCertificateAccess(). Error.\n" + ex);
            }
        }

        #endregion

        /// <summary>
        /// Loads at most one extra core at startup: the newest versioned subfolder whose ready.dat
        /// holds exactly "1" and whose core DLL loads. Folders created later are handled by the
        /// watcher and the monitor thread.
        /// </summary>
        private bool StartExtraCores()
        {
            string processModulePath = Assembly.GetExecutingAssembly().Location;

            DirectoryInfo coresDirectory = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(processModulePath), "Cores"));
            if (!coresDirectory.Exists)
            {
                // Creating the folder up front lets the watcher below attach even on a fresh
                // install.
                coresDirectory.Create();
            }

            List<DirectoryInfo> directoryInfos = new List<DirectoryInfo>();
            foreach (DirectoryInfo subDirectory in coresDirectory.GetDirectories())
            {
                directoryInfos.Add(subDirectory);
            }

            // Folders named like "v2-1-0" sort newest first; names without a "v" prefix compare as
            // equal to everything, so their position is not defined by version.
            directoryInfos.Sort(new DirectoryInfoByVersionDescComparer());

            foreach (DirectoryInfo dI in directoryInfos)
            {
                string coreDllPath = null;

                string readyFile = Path.Combine(dI.FullName, "ready.dat");
                // A folder counts only once its marker reads "1", so a folder whose files are
                // still being copied is skipped.
                if (File.Exists(readyFile) && File.ReadAllText(readyFile) == "1")
                {
                    foreach (FileInfo file in dI.GetFiles("*.dll"))
                    {
                        if (StringComparer.OrdinalIgnoreCase.Equals(file.Name, CoreDllFileName))
                        {
                            coreDllPath = file.FullName;
                            break;
                        }
                    }

                    // Stops at the first folder that loads. If a newer folder fails validation,
                    // the next older ready one is tried.
                    if (!string.IsNullOrEmpty(coreDllPath) && CreateCore(coreDllPath, true))
                    {
                        break;
                    }
                }
            }

            _coresDirectoryWatcher = new FileSystemWatcher(coresDirectory.FullName);
            // Only directory-name events are watched. With IncludeSubdirectories, any folder
            // created anywhere below Cores, nested ones included, raises Created.
            _coresDirectoryWatcher.NotifyFilter = NotifyFilters.DirectoryName;
            _coresDirectoryWatcher.IncludeSubdirectories = true;
            _coresDirectoryWatcher.Created += CoresDirectoryWatcherOnCreated;
            _coresDirectoryWatcher.EnableRaisingEvents = true;

            return true;
        }

        /// <summary>
        /// Runs on a watcher thread, so it only enqueues the path; the loading happens on the
        /// monitor thread.
        /// </summary>
        void CoresDirectoryWatcherOnCreated(object sender, FileSystemEventArgs fileSystemEventArgs)
        {
            Log.TraceEvent(TraceEventType.Information, 0, "New core directory created: \"" + fileSystemEventArgs.FullPath + "\".");

            lock (NewCoresDirectories)
            {
                NewCoresDirectories.Enqueue(fileSystemEventArgs.FullPath);
            }
        }

        /// <summary>
        /// Each pass unloads idle cores about once a minute, tries the oldest queued core folder,
        /// and checks the restart flag. It ends only when _shouldStop is set or the process exits.
        /// </summary>
        void GlobalEventsMonitor()
        {
            Log.TraceEvent(TraceEventType.Verbose, 0, "Global event monitor start.");

            // Starting from MinValue makes the first pass run the idle check immediately.
            DateTime lastPing = DateTime.MinValue;
            while (true)
            {
                try
                {
                    if (_shouldStop)
                    {
                        break;
                    }

                    DateTime now = DateTime.UtcNow;
                    
                    TimeSpan span = now.Subtract(lastPing);
                    // Example: the last check ran at 10:00:00 UTC; passes at 10:00:30 and 10:01:00
                    // skip it, and the first pass after 10:01:00 runs it.
                    if (span.TotalMinutes > 1)
                    {
                        lastPing = DateTime.UtcNow;
                        UnloadNotUsedCores();
                    }

                    // The path is peeked, not dequeued, so the watcher can keep enqueueing while
                    // the slow load runs outside the lock.
                    string newCoreDirectoryPath = null;

                    // Dequeing the first directory name (if any are available)
                    lock (NewCoresDirectories)
                    {
                        // Are there any instances (even of there are multiple)?
                        if (NewCoresDirectories.Count > 0)
                        {
                            // Taking the first available instance
                            newCoreDirectoryPath = NewCoresDirectories.Peek();
                        }
                    }

                    if (!string.IsNullOrEmpty(newCoreDirectoryPath))
                    {
                        // Returns true as soon as the folder's ready.dat reads "1", even if the
                        // DLL is missing or fails to load. Such a folder is dropped and not
                        // retried here.
                        bool isLoaded = TryLoadNewCore(newCoreDirectoryPath);

                        // Dequeing the first directory name (if any are available)
                        lock (NewCoresDirectories)
                        {
                            // Removes the entry peeked above; only this thread dequeues, so the
                            // head is still that same path.
                            NewCoresDirectories.Dequeue();

                            // A directory that is not ready yet waits behind the others; a deleted one is dropped
                            if (!isLoaded && Directory.Exists(newCoreDirectoryPath))
                            {
                                NewCoresDirectories.Enqueue(newCoreDirectoryPath);
                            }
                        }
                    }

                    // Reads the process environment block. When the variable is "1", the engine
                    // stops and the process exits with code -1.
                    if (Environment.GetEnvironmentVariable("TAC-RESTART-NEEDED") == "1")
                    {
                        Thread.Sleep(1 * 1000);

                        try
                        {
                            Stop();
                        }
                        catch (Exception ex)
                        {
                            Log.TraceEvent(TraceEventType.Verbose, 0, "Global event monitor stop error. Error: " + ex);
                        }

                        Trace.Flush();
                        // Stop has already set _shouldStop, but Exit ends the process before the
                        // loop could observe it.
                        Environment.Exit(-1);
                    }
                }
                catch (Exception ex)
                {
                    // An error ends only this round: the monitor goes on loading and unloading cores
                    Log.TraceEvent(TraceEventType.Verbose, 0, "Global event monitor generic error. Error: " + ex);
                }

                // Sleeps outside the try, so an error pass still waits before the next one.
                Thread.Sleep(500);
            }

            Log.TraceEvent(TraceEventType.Verbose, 0, "Global event monitor exit.");
        }

        /// <summary>
        /// Never unloads the default core. A core unloaded here keeps its RegisteredCores entry and
        /// can be recreated by GetCoreById.
        /// </summary>
        private void UnloadNotUsedCores()
        {
            lock (CoreList)
            {
                List<string> coreIds = new List<string>();
                // The keys are copied because StopCore removes entries from CoreList, which would
                // break a live enumeration of the dictionary.
                coreIds.AddRange(CoreList.Keys);

                foreach (string coreId in coreIds)
                {
                    CoreHost coreHost = CoreList[coreId];

                    if (coreHost != _defaultCore && DateTime.UtcNow.Subtract(coreHost.LastAccess).TotalMilliseconds > TimeToUnloadCore)
                    {
                        Log.TraceEvent(TraceEventType.Information, 0, "Unloading not used core \"" + coreId + "\".");
                        StopCore(coreId);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only when ready.dat is missing or does not read "1"; the caller then
        /// re-queues the folder while it still exists.
        /// </summary>
        private bool TryLoadNewCore(string newCoreDirectoryPath)
        {
            string readyFile = Path.Combine(newCoreDirectoryPath, "ready.dat");

            if (File.Exists(readyFile) && File.ReadAllText(readyFile) == "1")
            {
                try
                {
                    string coreDllPath = null;
                    foreach (FileInfo file in new DirectoryInfo(newCoreDirectoryPath).GetFiles("*.dll"))
                    {
                        if (StringComparer.OrdinalIgnoreCase.Equals(file.Name, CoreDllFileName))
                        {
                            coreDllPath = file.FullName;
                            break;
                        }
                    }

                    if (!string.IsNullOrEmpty(coreDllPath))
                    {
                        // The bool result is ignored; CreateCore logs its own failures.
                        CreateCore(coreDllPath, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.TraceEvent(TraceEventType.Warning, 0, "Unable to load new core. Path: \"" + newCoreDirectoryPath + "\". Error: " + ex);
                }


                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolution order: an empty id gives the default core; then a loaded core with that id;
        /// then a registered but unloaded core, reloaded under the lock; otherwise the default
        /// core. Each hit calls MarkAccess, which resets the idle timer used by UnloadNotUsedCores.
        /// </summary>
        public static IClientServicesCore GetCoreById(string coreId)
        {
            lock (CoreList)
            {
                // Is a version was specified?
                if (string.IsNullOrEmpty(coreId))
                {
                    // This is the case that the caller has requested the latest version of the core (only one will always be loaded to save memory footprint)
                    _defaultCore.MarkAccess();
                    return _defaultCore.Core;
                }
                else
                {
                    CoreHost host;
                    if (CoreList.TryGetValue(coreId, out host))
                    {
                        host.MarkAccess();
                        return host.Core;
                    }

                    string coreDllPath;
                    if (RegisteredCores.TryGetValue(coreId, out coreDllPath))
                    {
                        // Runs while CoreList is locked. CreateCore takes the same lock again,
                        // which the reentrant Monitor allows, so other callers wait until the
                        // reload finishes.
                        CreateCore(coreDllPath, true);

                        if (CoreList.TryGetValue(coreId, out host))
                        {
                            host.MarkAccess();
                            return host.Core;
                        }
                    }

                    // Falls back when the id is unknown or the reload failed. For example,
                    // "v9-0-0-0" with no registered path returns the newest core.
                    _defaultCore.MarkAccess();
                    return _defaultCore.Core;
                }
            }
        }

        /// <summary>
        /// Forwards the session change to every loaded core while holding the core lock. One core's
        /// exception is logged and does not stop the others.
        /// </summary>
        public void SessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                Log.TraceEvent(TraceEventType.Verbose, 0, "Engine SessionChange(). changeDescription: " + changeDescription + ".");

                lock (CoreList)
                {
                    List<string> coreIds = new List<string>();
                    coreIds.AddRange(CoreList.Keys);

                    foreach (string coreId in coreIds)
                    {
                        CoreHost coreHost = CoreList[coreId];

                        try
                        {
                            coreHost.Core.SystemSessionChange(changeDescription);
                        }
                        catch (Exception ex)
                        {
                            Log.TraceEvent(TraceEventType.Warning, 0, "Engine SessionChange (" + changeDescription + ") error (core \"" + coreId + "\"). Error: " + ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceEvent(TraceEventType.Warning, 0, "Engine SessionChange(" + changeDescription + ") error: " + ex);
            }
        }

        /// <summary>
        /// Returns false as soon as any core answers false, and cores after it in the dictionary
        /// are not notified. A core that throws counts as agreeing. With no cores loaded, the
        /// result is true.
        /// </summary>
        public bool SystemPowerEvent(PowerBroadcastStatus powerStatus)
        {
            try
            {
                Log.TraceEvent(TraceEventType.Verbose, 0, "Engine SystemPowerEvent(). SystemPowerEvent: " + powerStatus + ".");

                lock (CoreList)
                {
                    List<string> coreIds = new List<string>();
                    coreIds.AddRange(CoreList.Keys);

                    foreach (string coreId in coreIds)
                    {
                        CoreHost coreHost = CoreList[coreId];

                        try
                        {
                            if (!coreHost.Core.SystemPowerEvent(powerStatus))
                            {
                                Log.TraceEvent(TraceEventType.Verbose, 0, "Engine SystemPowerEvent(). SystemPowerEvent: " + powerStatus + ". False result. Core: \"" + coreId + "\".");
                                return false;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.TraceEvent(TraceEventType.Warning, 0, "Engine SystemPowerEvent (" + powerStatus + ") error (core \"" + coreId + "\"). Error: " + ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceEvent(TraceEventType.Warning, 0, "Engine SystemPowerEvent(" + powerStatus + ") error: " + ex);
            }
            return true;
        }

        /// <summary>
        /// The order matters: setting the flag first stops the monitor loop and any startup still
        /// in progress; the watcher and server go next so no new cores or requests arrive while
        /// cores are being stopped.
        /// </summary>
        public void Stop()
        {
            _shouldStop = true;

            // Sending the message to ensure that client knows that we are stopping
            Log.TraceEvent(TraceEventType.Verbose, 0, "Engine stop command.");

            try
            {
                // Delete readiness file
                File.Delete(Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, "ready.dat"));
            }
            catch { }

            if (_coresDirectoryWatcher != null)
            {
                // Disabling events stops new folder paths from being queued during shutdown.
                _coresDirectoryWatcher.EnableRaisingEvents = false;
            }

            // Was the server successfully started?
            if (_server != null)
            {
                // Proceeding to dispose the server
                try
                {
                    _server.Dispose();
                }
                catch (Exception ex)
                {
                    Log.TraceEvent(TraceEventType.Warning, 0, "Engine stop error (server). Error: " + ex);
                }
            }

            StopCores();

            // Sending the message to ensure that client knows that we have stopped
            Log.TraceEvent(TraceEventType.Verbose, 0, "Engine stop command completed.");
        }

        /// <summary>
        /// Stops the default core too. After this, CoreList is empty, but _defaultCore still points
        /// at the stopped host.
        /// </summary>
        private void StopCores()
        {
            lock (CoreList)
            {
                List<string> coreIds = new List<string>();
                coreIds.AddRange(CoreList.Keys);

                foreach (string coreId in coreIds)
                {
                    StopCore(coreId);
                }
            }
        }

        /// <summary>
        /// Callers must hold lock(CoreList), and the id must be present, or the indexer throws
        /// KeyNotFoundException. Steps: stop the core, tell every other core it is gone, unload its
        /// domain, then remove it.
        /// </summary>
        private static void StopCore(string coreId)
        {
            CoreHost coreHost = CoreList[coreId];

            try
            {
                coreHost.Core.Stop();
            }
            catch (Exception ex)
            {
                Log.TraceEvent(TraceEventType.Warning, 0, "Engine stop error (core \"" + coreId + "\"). Error: " + ex);
            }

            // The core is still in CoreList during this loop, so it is skipped by id and is not
            // told about its own removal.
            foreach (string otherCoreId in CoreList.Keys)
            {
                if (otherCoreId != coreId)
                {
                    try
                    {
                        CoreList[otherCoreId].Core.OnCoreRemoved(coreHost.Core);
                    }
                    catch (Exception ex)
                    {
                        Log.TraceEvent(TraceEventType.Warning, 0, "Engine stop error (core \"" + coreId + "\", other \"" + otherCoreId + "\"). Error: " + ex);
                    }
                }
            }

            try
            {
                // Only domains created by CreateCore carry the "Core-" prefix. The extra name
                // check keeps this from ever unloading the domain this code runs in.
                if (coreHost.CoreDomain.FriendlyName != null &&
                    coreHost.CoreDomain.FriendlyName.StartsWith("Core-") &&
                    coreHost.CoreDomain.FriendlyName != AppDomain.CurrentDomain.FriendlyName)
                {
                    AppDomain.Unload(coreHost.CoreDomain);
                }
            }
            catch (Exception ex)
            {
                Log.TraceEvent(TraceEventType.Warning, 0, "Engine stop error (core \"" + coreId + "\", domain). Error: " + ex);
            }

            // Removed last, so if an earlier step throws past its catch, the entry stays and a
            // later call can retry.
            CoreList.Remove(coreId);
        }
        
        /// <summary>
        /// Returns the DLL as an open stream with its whole length locked, or null after logging if
        /// any check fails. On success the caller owns and disposes the stream; on failure the
        /// finally block disposes it.
        /// </summary>
        private static FileStream GetCoreDllStreamValidated(string coreDllPath)
        {
            #region Get Certificates

            Log.TraceEvent(TraceEventType.Verbose, 0, "Loading core from: \"" + coreDllPath + "\"");

            string processModulePath = Assembly.GetExecutingAssembly().Location;

            FileStream fileStream = null;
            bool success = false;

            try
            {
                #region Get Main EXE File Certificate

                System.Security.Cryptography.X509Certificates.X509Certificate mainExeCertificate;

                try
                {
                    // The executable's signer is kept for comparison with the DLL's signer below.
                    mainExeCertificate = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(processModulePath);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Unable to load certificate from the main EXE file.", ex);
                }

                #endregion

                #region Validate Main EXE File Signature

                // Authenticode trust is checked for the executable by path alone, without a file
                // handle.
                if (!AuthentiCodeHelper.IsTrusted(processModulePath, IntPtr.Zero))
                {
                    throw new InvalidOperationException("Unable to verify certificate from the main EXE file. Error code: " + AuthentiCodeHelper.LastErrorCode() + ". Return code: " + AuthentiCodeHelper.LastReturnCode() + ".");
                }

                #endregion

                #region Get Core Dll File Certificate

                // Prepare the core dll path
                FileInfo dllFileInfo = new FileInfo(coreDllPath);
                if (!dllFileInfo.Exists)
                {
                    throw new InvalidOperationException("Core DLL file doesn't exist.");
                }

                // Create stream
                fileStream = new FileStream(dllFileInfo.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);

                // Lock all. From now we are definitely sure that no body change file..
                fileStream.Lock(0, dllFileInfo.Length);

                System.Security.Cryptography.X509Certificates.X509Certificate dllCertificate;

                try
                {
                    // The certificate is read by path while the lock is held.
                    dllCertificate = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(dllFileInfo.FullName);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Unable to load certificate from core DLL file.", ex);
                }

                #endregion

                #region Validate Core Dll File Signature

                // Trust is checked against the open, locked handle, so the bytes verified are the
                // ones CreateCore reads from this same stream.
                if (!AuthentiCodeHelper.IsTrusted(dllFileInfo.FullName, fileStream.SafeFileHandle.DangerousGetHandle()))
                {
                    throw new InvalidOperationException("Unable to verify certificate from core DLL file. Error code: " + AuthentiCodeHelper.LastErrorCode() + ". Return code: " + AuthentiCodeHelper.LastReturnCode() + ".");
                }

                #endregion

                #region Compare Certificates

                // The last check: the DLL must be signed by the certificate that
                // AuthentiCodeHelper expects for the executable's signer, not merely by any
                // trusted one.
                if (!AuthentiCodeHelper.IsChildCertificateExpected(mainExeCertificate, dllCertificate))
                {
                    throw new InvalidOperationException("Main EXE file's certificate doesn't match core DLL's certificate.");
                }

                #endregion

                success = true;

                return fileStream;
            }
            catch (Exception ex)
            {
                Log.TraceEvent(TraceEventType.Error, 0, "Unable to validate files integrity:\n{0}", ex);
            }
            finally
            {
                if (!success)
                {
                    if (fileStream != null)
                    {
                        fileStream.Dispose();
                    }
                }
            }

            #endregion

            return null;
        }

        /// <summary>
        /// Returns true when a core of this version is loaded, whether by this call or earlier. The
        /// stream from validation is disposed on every path by the using block.
        /// </summary>
        private static bool CreateCore(string coreDllPath, bool isExtraCore)
        {
            using (FileStream fileStream = GetCoreDllStreamValidated(coreDllPath))
            {
                AssemblyLoader assemblyLoader;
                AppDomain coreDomain;

                if (fileStream == null)
                {
                    if (isExtraCore)
                    {
                        Log.TraceEvent(TraceEventType.Warning, 0, "Unable to load extra core DLL. Core path: \"" + coreDllPath + "\".");
                    }
                    else
                    {
                        Log.TraceEvent(TraceEventType.Error, 0, "Unable to locate valid core DLL. Please re-install software. Core path: \"" + coreDllPath + "\".");
                    }

                    return false;
                }

                // Unlocked because AssemblyName.GetAssemblyName opens the file through its own
                // handle, and the byte-range lock would refuse that read.
                fileStream.Unlock(0, fileStream.Length);

                Version coreVersion = AssemblyName.GetAssemblyName(fileStream.Name).Version;
                string strCoreVersion = "v" + coreVersion.ToString().Replace(".", "-");

                #region Check if core already exists

                lock (CoreList)
                {
                    // Early check so that no AppDomain is created for a version that is already
                    // loaded.
                    if (CoreList.ContainsKey(strCoreVersion))
                    {
                        return true;
                    }
                }

                #endregion

                AppDomainSetup domainSetup = new AppDomainSetup();
                // AppDomainSetup takes this option as the string "true", not a bool.
                domainSetup.ShadowCopyFiles = "true";
                // The base is the host directory, so the new domain can resolve the AssemblyLoader
                // type from the host's own assemblies.
                domainSetup.ApplicationBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // Specifying shadow copy path so that the core will be loaded from one static place (otherwise will be loaded from numerous domain spaces)
                domainSetup.CachePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DllCache");

                // Relocked before the bytes are read, so the file cannot change between validation
                // and loading except during the short name lookup above.
                fileStream.Lock(0, fileStream.Length);

                bool added = false;

                coreDomain = AppDomain.CreateDomain("Core-" + strCoreVersion, AppDomain.CurrentDomain.Evidence, domainSetup);

                try
                {
                    // The loader is created inside the core domain, so the core assembly loads
                    // there and not in the host domain.
                    assemblyLoader = (AssemblyLoader)coreDomain.CreateInstanceAndUnwrap(typeof(AssemblyLoader).Assembly.FullName, typeof(AssemblyLoader).FullName);
                    if (assemblyLoader != null)
                    {
                        byte[] assemblyContents = new byte[fileStream.Length];
                        FileUtils.ReadWholeArray(fileStream, assemblyContents);

                        string filePdb = Path.ChangeExtension(fileStream.Name, ".pdb");
                        byte[] pdbContents = null;
                        if (File.Exists(filePdb))
                        {
                            pdbContents = File.ReadAllBytes(filePdb);
                        }

                        // Loading from a byte array means the code that runs is exactly what was
                        // read from the validated stream, not a fresh read by path. The PDB is
                        // passed only when one sits beside the DLL.
                        assemblyLoader.Load(assemblyContents, pdbContents);

                        IClientServicesCore core = (IClientServicesCore)assemblyLoader.CreateObjectByInterface(typeof(IClientServicesCore), true);

                        if (core != null)
                        {
                            CoreHost coreHost = new CoreHost(coreDomain, strCoreVersion, core);
                            coreHost.MarkAccess();

                            lock (CoreList)
                            {
                                // Second check under the lock: another thread may have loaded the
                                // same version since the early check. In that case the method
                                // returns true and the finally block unloads this duplicate
                                // domain.
                                if (!CoreList.ContainsKey(strCoreVersion))
                                {
                                    lock (RegisteredCores)
                                    {
                                        if (!RegisteredCores.ContainsKey(strCoreVersion))
                                        {
                                            // Recorded before Initialize, so even if startup of
                                            // this core throws, the path stays registered and
                                            // GetCoreById can try again later.
                                            RegisteredCores.Add(strCoreVersion, coreDllPath);
                                        }
                                    }

                                    core.Initialize(HostManager);
                                    core.Start();

                                    // The new core is started before it is introduced. It learns
                                    // about the existing cores, then they learn about it, and it
                                    // is added to CoreList only afterwards, so it never receives
                                    // itself.
                                    foreach (string coreId in CoreList.Keys)
                                    {
                                        core.OnNewCoreAvailable(CoreList[coreId].Core);
                                    }

                                    foreach (string coreId in CoreList.Keys)
                                    {
                                        CoreList[coreId].Core.OnNewCoreAvailable(core);
                                    }

                                    CoreList.Add(strCoreVersion, coreHost);
                                    if (_defaultCore == null)
                                    {
                                        _defaultCore = coreHost;
                                    }
                                    else
                                    {
                                        // Example: the default is 2.0 and an extra core at 2.1
                                        // loads, so 2.1 becomes the default. A 1.9 core loads but
                                        // leaves the default at 2.0.
                                        if (core.Version > _defaultCore.Core.Version)
                                        {
                                            _defaultCore = coreHost;
                                        }
                                    }
                                    added = true;
                                }
                                else
                                {
                                    return true;
                                }
                            }

                            if (Log.Switch.Level == SourceLevels.Verbose)
                            {
                                Log.TraceEvent(TraceEventType.Verbose, 0, "Core load done. ID: " + strCoreVersion + ".");
                            }

                            return true;
                        }
                        
                        Log.TraceEvent(TraceEventType.Error, 0, "Unable to locate core implementation.");

                        return false;
                    }

                    Log.TraceEvent(TraceEventType.Error, 0, "Unable to create assembly loader.");

                    return false;
                }
                catch (Exception ex)
                {
                    Log.TraceEvent(TraceEventType.Warning, 0, "Unable to create core. Path: \"" + coreDllPath + "\". Error: " + ex);

                    return false;
                }
                finally
                {
                    // Any path that did not add the core unloads its domain: a missing loader, no
                    // core implementation, an exception, or the duplicate-version race.
                    if (!added)
                    {
                        if (coreDomain != null)
                        {
                            AppDomain.Unload(coreDomain);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the DLL exists but does not load; Start then exits. A missing DLL
        /// throws instead, which Start also turns into exit -1.
        /// </summary>
        private bool StartDefaultCore()
        {
            if (Log.Switch.Level == SourceLevels.Verbose)
            {
                Log.TraceEvent(TraceEventType.Verbose, 0, "Default core start.");
            }

            FileInfo processFile = new FileInfo(Assembly.GetExecutingAssembly().Location);

            FileInfo coreDllFileInfo = null;
            foreach (FileInfo file in processFile.Directory.GetFiles("*.dll"))
            {
                if (StringComparer.OrdinalIgnoreCase.Equals(file.Name, CoreDllFileName))
                {
                    coreDllFileInfo = file;
                    break;
                }
            }

            if (coreDllFileInfo == null)
            {
                throw new InvalidOperationException("Unable to find path to default Core DLL.");
            }

            // The result is not used directly; success is judged by whether _defaultCore was set.
            CreateCore(coreDllFileInfo.FullName, false);

            if (_defaultCore == null)
            {
                Log.TraceEvent(TraceEventType.Error, 0, "Unable to load default core.");
                return false;
            }

            if (_defaultCore != null && Log.Switch.Level == SourceLevels.Verbose)
            {
                Log.TraceEvent(TraceEventType.Verbose, 0, "Default core load done. ID: " + _defaultCore.VersionId + ".");
            }

            return true;
        }

        /// <summary>
        /// Orders folders by the version in names such as "v2-1-0-5", newest first.
        /// </summary>
        private class DirectoryInfoByVersionDescComparer : IComparer<DirectoryInfo>
        {
            /// <summary>
            /// The arguments are swapped on purpose, so ascending Version.CompareTo yields
            /// descending order. Example: x "v2-0", y "v1-5" compares 1.5 with 2.0 and returns -1,
            /// placing v2-0 first. Names without a "v" prefix, or that fail to parse, compare as
            /// equal.
            /// </summary>
            public int Compare(DirectoryInfo x, DirectoryInfo y)
            {
                string strVersionX = y.Name;
                string strVersionY = x.Name;
                
                Version versionX, versionY;

                int result;

                if (strVersionY.StartsWith("v", StringComparison.OrdinalIgnoreCase)
                    && strVersionX.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                {
                    // "v2-1-0" becomes "2.1.0", the dotted form that the Version constructor
                    // accepts.
                    strVersionX = strVersionX.Substring(1).Replace("-", ".").Trim();
                    strVersionY = strVersionY.Substring(1).Replace("-", ".").Trim();

                    try
                    {
                        versionY = new Version(strVersionY);
                        versionX = new Version(strVersionX);

                        result = versionX.CompareTo(versionY);
                    }
                    catch
                    {
                        result = 0;
                    }
                }
                else
                {
                    return 0;
                }

                return result;
            }
        }
    }
}
