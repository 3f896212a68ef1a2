using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Launcher
{
    /// <summary>
    /// Ventana de inicio: lanza el juego (y pasa al sidebar de instancias) o abre el audio.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Play_Click(object sender, RoutedEventArgs e)
        {
            string startFile = Config.GetConfigs().StartFile;
            try
            {
                Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, startFile), "Updater");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al iniciar el juego: " + ex.Message);
                return;
            }

            // El sidebar cierra la aplicación cuando termina la última instancia.
            new InstancesSidebar(startFile).Show();
            Hide();
        }

        private void Audio_Click(object sender, RoutedEventArgs e)
        {
            new AudioSettings { Owner = this }.ShowDialog();
        }
    }
}
