using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PriveRel.ChatClient.Models;
using PriveRel.ChatClient.Services;

namespace PriveRel.ChatClient
{
    /// <summary>
    /// Extiende <see cref="Application"/> y controla arranque, parámetros y errores generales.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Obtiene los parámetros de arranque capturados desde la línea de comandos.
        /// </summary>
        public ClientLaunchOptions LaunchOptions { get; private set; }

        /// <summary>
        /// Ejecuta el método <see cref="OnStartup"/> preparando capturadores globales de errores para las anulaciones compuestas del tiempo de ejecución.
        /// </summary>
        /// <param name="e">La instancia que contiene los datos de evento.</param>
        /// <returns>Sin valor de retorno.</returns>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Handlers are attached before base.OnStartup and before MainWindow is built, so
            // failures and assembly lookups during window creation already go through them.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            base.OnStartup(e);

            // Options are parsed before the window exists, so they are already set if MainWindow
            // reads them while it loads.
            LaunchOptions = ParseArguments(e.Args);
            MainWindow window = new MainWindow();
            window.Show();
        }

        /// <summary>
        /// Ejecuta el método <see cref="OnDispatcherUnhandledException"/> y coordina el comportamiento privado requerido por la clase.
        /// </summary>
        /// <param name="sender">Objeto que origina el evento.</param>
        /// <param name="e">La instancia que contiene los datos de evento.</param>
        /// <returns>Sin valor de retorno.</returns>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ClientFileLogger.LogError("Excepcion no controlada en UI.", e.Exception);
            MessageBox.Show(
                "Se produjo un error inesperado en ChatClient.\n\n" + e.Exception.Message,
                "PriveRel Chat",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking it handled keeps the application running after the message; without it WPF
            // would end the process.
            e.Handled = true;
        }

        /// <summary>
        /// Ejecuta el método <see cref="OnUnhandledException"/> y coordina el comportamiento privado requerido por la clase.
        /// </summary>
        /// <param name="sender">Objeto que origina el evento.</param>
        /// <param name="e">La instancia que contiene los datos de evento.</param>
        /// <returns>Sin valor de retorno.</returns>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // This event cannot keep the process alive, so the exception is only logged. An
            // exception object that is not an Exception arrives here as null.
            ClientFileLogger.LogError("Excepcion no controlada de AppDomain.", e.ExceptionObject as Exception);
        }

        /// <summary>
        /// Ejecuta el método <see cref="OnUnobservedTaskException"/> y coordina el comportamiento privado requerido por la clase.
        /// </summary>
        /// <param name="sender">Objeto que origina el evento.</param>
        /// <param name="e">La instancia que contiene los datos de evento.</param>
        /// <returns>Sin valor de retorno.</returns>
        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            ClientFileLogger.LogError("Excepcion no observada de tarea.", e.Exception);
            // Marking the exception observed keeps the runtime from escalating it when the task is
            // collected.
            e.SetObserved();
        }

        /// <summary>
        /// Ejecuta el método <see cref="OnAssemblyResolve"/> y coordina el comportamiento privado requerido por la clase.
        /// </summary>
        /// <param name="sender">Objeto que origina el evento.</param>
        /// <param name="e">La instancia que contiene los datos de evento.</param>
        /// <returns>La instancia <see cref="Assembly"/> generada o recibida según el método.</returns>
        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs e)
        {
            try
            {
                // Only the simple name is kept, so "NAudio, Culture=neutral" becomes "NAudio".
                // Version, culture and key play no part in choosing the file.
                string assemblyName = new AssemblyName(e.Name).Name;
                if (string.IsNullOrWhiteSpace(assemblyName))
                {
                    return null;
                }

                string fileName = assemblyName + ".dll";
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // The Engine subfolder is searched before the base folder, so a copy there wins.
                string engineAssemblyPath = Path.Combine(Path.Combine(baseDirectory, "Engine"), fileName);
                if (File.Exists(engineAssemblyPath))
                {
                    return Assembly.LoadFrom(engineAssemblyPath);
                }

                string localAssemblyPath = Path.Combine(baseDirectory, fileName);
                if (File.Exists(localAssemblyPath))
                {
                    return Assembly.LoadFrom(localAssemblyPath);
                }
            }
            catch (Exception ex)
            {
                // A malformed name or a failed load ends here. Returning null lets the runtime
                // raise its usual load error.
                ClientFileLogger.LogError("No se pudo resolver el ensamblado solicitado: " + e.Name, ex);
            }

            return null;
        }

        /// <summary>
        /// Ejecuta el método <see cref="ParseArguments"/> y coordina el comportamiento privado requerido por la clase.
        /// </summary>
        /// <param name="args">Valor de entrada para la operación.</param>
        /// <returns>La instancia <see cref="ClientLaunchOptions"/> generada o recibida según el método.</returns>
        private static ClientLaunchOptions ParseArguments(string[] args)
        {
            ClientLaunchOptions options = new ClientLaunchOptions();

            for (int index = 0; index < args.Length; index++)
            {
                string rawKey = args[index];
                // Tokens that do not start with "--" are skipped, including stray values.
                if (string.IsNullOrWhiteSpace(rawKey) || !rawKey.StartsWith("--", StringComparison.Ordinal))
                {
                    continue;
                }

                string key = rawKey.Substring(2);
                string value = index + 1 < args.Length ? args[index + 1] : null;
                // The next token is taken as the value only when it is not another key. For
                // example, "--window-title --default-room lobby" leaves the title null and sets
                // the room to "lobby".
                if (value != null && value.StartsWith("--", StringComparison.Ordinal))
                {
                    value = null;
                }
                else
                {
                    index++;
                }

                // Keys match without regard to case. Unknown keys are ignored but still consume
                // their value, and for a repeated key the last one wins.
                switch (key.ToLowerInvariant())
                {
                    case "server-host":
                        options.ServerHost = value;
                        break;

                    case "server-port":
                        int parsedPort;
                        // A missing or non-numeric port leaves the default untouched.
                        if (int.TryParse(value, out parsedPort))
                        {
                            options.ServerPort = parsedPort;
                        }
                        break;

                    case "default-room":
                        options.DefaultRoomId = value;
                        break;

                    case "auto-connect-general":
                        bool autoConnectGeneral;
                        // Only "true" or "false", in any case, are accepted; "1" or "yes" leave
                        // the default.
                        if (bool.TryParse(value, out autoConnectGeneral))
                        {
                            options.AutoConnectGeneral = autoConnectGeneral;
                        }
                        break;

                    case "window-title":
                        options.WindowTitle = value;
                        break;
                }
            }

            return options;
        }
    }
}
