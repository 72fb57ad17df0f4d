using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Instalador de RALVANO PLD.
///
/// Dentro del ejecutable viaja el paquete (el ZIP) como recurso incrustado.
///
/// Que hace:
///   1. pregunta donde instalar (FolderBrowserDialog). Se instala dentro de
///      una carpeta llamada "RALVANO PLD": si eligen C:\ la instalacion queda en
///      C:\RALVANO PLD.
///   2. si ya habia instalacion, pregunta si quieren actualizar; la
///      configuracion (.env) se conserva.
///   3. respaldo de .env, despliegue del paquete (la estructura de carpetas
///      viene dentro del ZIP) y restauracion de .env.
///   4. abre el asistente final dentro de la carpeta ya instalada.
///
/// Con la opcion /destino:RUTA no se pregunta la ubicacion. Con la opcion
/// /sinasistente solo instala los archivos, sin avisos ni asistente.
/// </summary>
internal static class Instalador
{
    private const string NOMBRE_CARPETA = "RALVANO PLD";
    private const string RECURSO_ZIP = "paquete.zip";

    private static string rutaBitacora =
        Path.Combine(Path.GetTempPath(), "telbetor.log");

    private static void Registrar(string mensaje)
    {
        try
        {
            // Logging failures are swallowed so the log can never abort the install. Lines carry
            // only the time, and runs append to the same file.
            File.AppendAllText(rutaBitacora,
                DateTime.Now.ToString("HH:mm:ss") + "  " + mensaje + Environment.NewLine);
        }
        catch { }
    }

    private static void Fallar(string mensaje)
    {
        Registrar("ERROR: " + mensaje);
        MessageBox.Show(mensaje + "\n\nDetalle tecnico en:\n" + rutaBitacora,
            "RALVANO PLD - No se pudo instalar",
            MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    [STAThread]
    private static int Main(string[] argumentos)
    {
        Application.EnableVisualStyles();

        try
        {
            Registrar("=== instalador iniciado ===");

            string destino = null;
            bool interactivo = true;

            foreach (string a in argumentos)
            {
                // Prefixes match without regard to case, and the last /destino wins. An empty
                // value after the prefix falls back to the folder dialog.
                if (a.StartsWith("/destino:", StringComparison.OrdinalIgnoreCase))
                    destino = a.Substring("/destino:".Length).Trim('"');
                else if (a.Equals("/sinasistente", StringComparison.OrdinalIgnoreCase))
                    interactivo = false;
            }

            // ----- 1. donde instalar
            if (string.IsNullOrEmpty(destino))
            {
                using (FolderBrowserDialog carpeta = new FolderBrowserDialog())
                {
                    carpeta.Description =
                        "Elija donde instalar RALVANO PLD. Se creara la carpeta \"" + NOMBRE_CARPETA +
                        "\" dentro de la ubicacion que seleccione.";
                    carpeta.ShowNewFolderButton = true;
                    carpeta.SelectedPath = "C:\\";

                    // Cancelling returns 0 before anything on disk is touched.
                    if (carpeta.ShowDialog() != DialogResult.OK)
                    {
                        Registrar("el usuario cancelo");
                        return 0;
                    }
                    destino = carpeta.SelectedPath;
                }
            }

            Registrar("destino: " + destino);
            // For example, C:\ gives C:\RALVANO PLD.
            string destinoFinal = Path.Combine(destino, NOMBRE_CARPETA);

            // ----- 2. ya hay instalacion
            if (Directory.Exists(destinoFinal) && interactivo)
            {
                DialogResult resp = MessageBox.Show(
                    "Ya existe una instalacion en:\n" + destinoFinal + "\n\n" +
                    "Se actualizaran los archivos del programa. Su configuracion, su licencia " +
                    "y sus expedientes NO se tocan.\n\n¿Continuar?",
                    "RALVANO PLD ya esta instalado",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (resp != DialogResult.Yes)
                {
                    Registrar("el usuario no quiso continuar");
                    return 0;
                }
            }

            // ----- 3. respaldo de la configuracion existente
            string envActual = Path.Combine(destinoFinal, ".env");
            string envRespaldado = null;
            if (File.Exists(envActual))
            {
                // The GUID name keeps this backup from colliding with files left by earlier runs.
                // The copy must happen before extraction, because ExtractToFile overwrites .env
                // when the package has one.
                envRespaldado = Path.Combine(Path.GetTempPath(),
                    "ralvano_env_" + Guid.NewGuid().ToString("N") + ".bak");
                File.Copy(envActual, envRespaldado, true);
                Registrar("configuracion existente respaldada");
            }

            // ----- 4. avisos visibles mientras se despliega
            Form avisos = null;
            if (interactivo)
            {
                avisos = new Form();
                avisos.Text = NOMBRE_CARPETA;
                avisos.Width = 430;
                avisos.Height = 140;
                avisos.StartPosition = FormStartPosition.CenterScreen;
                avisos.FormBorderStyle = FormBorderStyle.FixedDialog;
                avisos.MaximizeBox = false;
                avisos.MinimizeBox = false;

                Label leyenda = new Label();
                leyenda.Text = "Preparando los archivos...";
                leyenda.SetBounds(20, 20, 380, 22);

                ProgressBar barra = new ProgressBar();
                barra.Style = ProgressBarStyle.Marquee;
                barra.SetBounds(20, 50, 380, 20);

                avisos.Controls.Add(leyenda);
                avisos.Controls.Add(barra);
                avisos.Show();
                // This paints the form once before extraction blocks the UI thread.
                Application.DoEvents();
            }

            // ----- 5. extraer el ZIP incrustado en el ejecutable a un
            // archivo temporal y desplegarlo
            string zipTemporal = Path.Combine(Path.GetTempPath(),
                "ralvano_pld_" + Guid.NewGuid().ToString("N") + ".zip");

            try
            {
                using (Stream recurso =
                    Assembly.GetExecutingAssembly().GetManifestResourceStream(RECURSO_ZIP))
                {
                    // A null stream means the resource is missing. The throw ends the run with
                    // exit code 1 through Fallar.
                    if (recurso == null)
                        throw new Exception("El instalador esta incompleto: no lleva el paquete " +
                            "adentro. Vuelva a descargarlo desde ralvano.example.");
                    using (FileStream salida = File.Create(zipTemporal))
                        recurso.CopyTo(salida);
                }
                Registrar("paquete volcado: " + new FileInfo(zipTemporal).Length + " bytes");

                // el ZIP ya trae la estructura de carpetas, asi que se
                // despliega tal cual sobre la carpeta elegida
                using (ZipArchive paquete = ZipFile.OpenRead(zipTemporal))
                {
                    foreach (ZipArchiveEntry item in paquete.Entries)
                    {
                        // Entries are resolved under destino, not destinoFinal, so the ZIP's top
                        // folder must be NOMBRE_CARPETA for the .env restore and the assistant
                        // path to match what was extracted.
                        string salida = Path.Combine(destino, item.FullName);
                        // An empty Name means a directory entry, whose FullName ends with a
                        // separator.
                        if (string.IsNullOrEmpty(item.Name))
                            Directory.CreateDirectory(salida);
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(salida));
                            item.ExtractToFile(salida, true);
                        }
                    }
                }
                Registrar("archivos extraidos");
            }
            finally
            {
                if (avisos != null) avisos.Close();
                // The finally block closes the form, removes the temp ZIP and restores the kept .env
                // even when extraction throws. The exception still reaches the outer catch.
                try { File.Delete(zipTemporal); } catch { }

                // restaurar la configuracion por encima de lo recien desplegado
                if (envRespaldado != null && File.Exists(envRespaldado))
                {
                    // This runs after extraction so the kept .env overwrites any .env shipped in the
                    // package, and also when extraction throws midway, which may have overwritten it.
                    File.Copy(envRespaldado, envActual, true);
                    try { File.Delete(envRespaldado); } catch { }
                    Registrar("configuracion existente restaurada");
                }
            }

            // ----- 6. asistente final
            string asistente = Path.Combine(destinoFinal, @"scripts\instalador_grafico.ps1");
            // This check comes before the /sinasistente exit, so a missing script makes even a
            // silent run return 1.
            if (!File.Exists(asistente))
                throw new Exception("El paquete se extrajo pero falta el asistente en:\n" + asistente);

            if (!interactivo)
            {
                Registrar("asistente omitido (/sinasistente)");
                Registrar("=== instalador terminado ===");
                return 0;
            }

            ProcessStartInfo inicio = new ProcessStartInfo();
            inicio.FileName = "powershell";
            inicio.Arguments =
                "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + asistente + "\"";
            inicio.WorkingDirectory = destinoFinal;
            inicio.UseShellExecute = false;
            // The installer does not wait for the assistant to finish.
            Process.Start(inicio);

            Registrar("asistente abierto");
            Registrar("=== instalador terminado ===");
            Thread.Sleep(2500);
            return 0;
        }
        catch (Exception ex)
        {
            // Any failure shows the message with the log path and returns 1. Success and user
            // cancellation both return 0.
            Fallar(ex.Message);
            return 1;
        }
    }
}
