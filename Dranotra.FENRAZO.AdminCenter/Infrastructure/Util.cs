/*
 * Static helpers for the admin tool: the portal address from a user environment variable, an
 * elevation check, file deletion, Windows service control and status queries, a SQL connectivity
 * probe, and extraction of embedded resources to disk. Several helpers catch failures and report
 * them through a bool, an out error message or a fallback value instead of throwing.
 * IsServiceRunning rejects a blank name with an exception.
 */
using Microsoft.Data.SqlClient;
using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
namespace Dranotra.FENRAZO.AdminCenter.Infrastructure
{
    public static class Util
    {
        public static string GetUrlFenrazo()
        {
            // Only the current user's environment scope is read, so a machine-level or
            // process-level variable of the same name is ignored. A blank value falls back to the
            // default address.
            string userEnv = Environment.GetEnvironmentVariable("DRANOTRA_FENRAZO_URL", EnvironmentVariableTarget.User);
            if (!string.IsNullOrWhiteSpace(userEnv))
            {
                return userEnv;
            }
            return "https://reporting-portal.example/";
        }

        public static bool IsRunningAsAdmin()
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            // Checks the current process token, so under UAC a non-elevated process of an
            // administrator reports false.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// True only when the file existed and was deleted. An empty path, a missing file or any
        /// deletion error gives false, and the exception is discarded.
        /// </summary>
        public static bool DeleteFile(string pathFile)
        {
            if (string.IsNullOrEmpty(pathFile))
            {
                return false;
            }
            if (File.Exists(pathFile))
            {
                try
                {
                    File.Delete(pathFile);
                    return true;
                }
                catch
                {
                }
            }
            return false;
        }

        public static bool StartService(string serviceName, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                using ServiceController sc = new ServiceController(serviceName);
                // An already running service counts as success without being started again.
                // WaitForStatus throws if Running is not reached within 30 seconds, which lands in
                // the catch and returns false with its message.
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30.0));
                }
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        public static bool StopService(string serviceName, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                using ServiceController sc = new ServiceController(serviceName);
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    // A service already stopping is only waited for: Stop would throw on it.
                    if (sc.Status != ServiceControllerStatus.StopPending)
                        sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30.0));
                }
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        public static bool IsServiceInstalled(string serviceName)
        {
            try
            {
                using ServiceController sc = new ServiceController(serviceName);
                // Reading Status queries the service manager and throws InvalidOperationException
                // when no service has this name. Other exception types are not caught here.
                ServiceControllerStatus _ = sc.Status;
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public static ServiceControllerStatus CheckServiceStatus(string serviceName, out bool isInstalled, out string errorMessage)
        {
            errorMessage = string.Empty;
            isInstalled = false;
            try
            {
                using ServiceController sc = new ServiceController(serviceName);
                ServiceControllerStatus status = sc.Status;
                isInstalled = true;
                return status;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                // Stopped is also returned on any failure, so callers must check isInstalled to
                // tell a stopped service from a missing or unreadable one.
                return ServiceControllerStatus.Stopped;
            }
        }

        public static bool IsServiceRunning(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                throw new ArgumentException("Service name cannot be null or empty.", nameof(serviceName));
            }
            try
            {
                using ServiceController sc = new ServiceController(serviceName);
                return sc.Status == ServiceControllerStatus.Running;
            }
            catch (InvalidOperationException)
            {
                // A service that does not exist is reported as not running instead of throwing.
                return false;
            }
        }

        public static bool CheckDbConnection(string connectionString)
        {
            try
            {
                using SqlConnection conn = new SqlConnection(connectionString);
                // Any failure, including a malformed connection string, yields false. Disposal
                // closes the connection as soon as the method returns.
                conn.Open();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static (string Path, bool Success) ExtractFileFromResource(string resourceName, string outputDirectory)
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string assemblyName = asm.GetName().Name;
                // For example, resource "setup.sql" in assembly "Tool" is looked up as
                // "Tool.Resources.setup.sql".
                string text = assemblyName + ".Resources." + resourceName;
                using Stream stream = asm.GetManifestResourceStream(text);
                if (stream == null)
                {
                    // Thrown only to reach the catch below, so a missing resource returns an empty
                    // path and false like any other failure.
                    throw new FileNotFoundException("Resource '" + text + "' not found.");
                }
                // The file is written under the bare resource name, and FileMode.Create overwrites
                // an existing file of that name.
                string filePath = Path.Combine(outputDirectory, resourceName);
                using FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                stream.CopyTo(fs);
                return (filePath, true);
            }
            catch
            {
                return (Path: string.Empty, Success: false);
            }
        }
    }
}
