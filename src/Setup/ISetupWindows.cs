/*
 * Declares, as one contract, setup steps for checking the application is closed, protecting a
 * directory, configuring a server, preparing a client connection, registering the application and
 * removing it.
 */
using System;

namespace FenroVik.Setup;

public interface ISetupWindows
{
    void CheckApplicationClosed(SetupPaths paths);
    void ProtectDirectory(string path);
    void StopServer();
    /// <summary>
    /// Configuration reports progress as strings through the callback.
    /// </summary>
    void ConfigureServer(string script, SetupPaths paths, SetupOptions options, Action<string> progress);
    void SaveActiveClientSettings(SetupPaths paths, ClientSettings settings);
    void PrepareClientConnection(SetupPaths paths, SetupOptions options, Action<string> progress);
    void RegisterApplication(SetupPaths paths);
    void RemoveIntegration(SetupPaths paths, Action<string> progress);
    void QueueSelfRemoval(SetupPaths paths, string currentExecutable);
}
