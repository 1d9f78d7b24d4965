/*
 * Entry point that runs either as a console command tool or as a Windows service. Any command-line
 * argument sends control to DaemonCli, which writes to the console; its exceptions become a
 * coloured message and exit code 1. With no arguments the process runs DaemonService under the
 * service control manager. When the WSUS API folder exists, its DLL paths are listed once and an
 * assembly resolver loads them on demand.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Linq;
using System.Collections.Generic;
using Welrotec.Nexus.CommandLine;

namespace Welrotec.SVM.Patch.Daemon
{
    static class Program
    {
        static string WsusPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Update Services",
            "Api"
        );

        static HashSet<string> WsusAssemblies;

        static void Main(string[] args)
        {
            // Adds TLS 1.2 to the enabled protocols without removing the others.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            if (Directory.Exists(WsusPath))
            {
                WsusAssemblies = new HashSet<string>(Directory.EnumerateFiles(WsusPath, "*.dll"));
                AppDomain.CurrentDomain.AssemblyResolve += LoadWsusAssemblies;
            }

            if (args.Length > 0)
            {
                try
                {
                    var cli = new DaemonCli();
                    cli.Execute(Console.Out, args);
                }
                catch (Exception e)
                {
                    // Unwraps one reflection layer, then one AggregateException that holds a
                    // single inner exception, so the message shown is the underlying one. For
                    // parse errors the type name is left out.
                    if ((e is TargetInvocationException) && (e.InnerException != null))
                    {
                        e = e.InnerException;
                    }
                    if ((e is AggregateException) && (((AggregateException)e).InnerExceptions.Count == 1))
                    {
                        e = e.InnerException;
                    }
                    Console.ForegroundColor = ConsoleColor.Red;
                    if (!(e is CliParseException))
                        Console.WriteLine(e.GetType());
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine(e.Message);
                    Console.ResetColor();
                    Environment.ExitCode = 1;
                }
            }
            else
            {
                // Makes relative paths resolve against the executable's folder, since a service
                // otherwise starts in the system directory.
                Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                var service = new DaemonService();
                ServiceBase.Run(service);
            }
        }

        /// <summary>
        /// Matches by simple name only: the requested name plus .dll must equal a path listed at
        /// startup. If it does not match or the load fails, it returns null so normal resolution
        /// continues.
        /// </summary>
        static Assembly LoadWsusAssemblies(object sender, ResolveEventArgs args)
        {
            var assemblyName = new AssemblyName(args.Name).Name;
            var fileName = assemblyName + ".dll";
            var path = Path.Combine(WsusPath, fileName);
            if(WsusAssemblies.Contains(path))
            {
                DaemonLogger.Log.Trace("Found WSUS assembly " + fileName + " in " + WsusPath);
                try
                {
                    return Assembly.LoadFile(path);
                }
                catch (Exception e)
                {
                    DaemonLogger.Log.Trace("Couldn't load " + path + ": " + e.Message);
                }
            }

            return null;
        }

    }
}
