using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace Launcher
{
    /// <summary>
    /// Una instancia del MU en el sidebar. Las propiedades que usa el DataTemplate
    /// avisan sus cambios para que la entrada se actualice mientras se muestra.
    /// </summary>
    public class MuInstanceItem : INotifyPropertyChanged
    {
        private string _title;
        private ImageSource _icon;
        // Margen del icono por defecto; pasa a 0 cuando llega el icono real de la ventana.
        private Thickness _iconMargin = new Thickness(4);
        private bool _hasWindow;
        private bool _isActive;
        private bool _isClosing;

        public event PropertyChangedEventHandler PropertyChanged;

        public int ProcessId { get; set; }
        public Process Process { get; set; }
        public IntPtr LastKnownHandle { get; set; }
        public DateTime LastIconCheck { get; set; }
        public int TitleChangeCount { get; set; }
        public bool HasRealIcon { get; set; }

        public string Title { get { return _title; } set { Set(ref _title, value); } }
        public ImageSource Icon { get { return _icon; } set { Set(ref _icon, value); } }
        public Thickness IconMargin { get { return _iconMargin; } set { Set(ref _iconMargin, value); } }
        public bool HasWindow { get { return _hasWindow; } set { Set(ref _hasWindow, value); } }
        public bool IsActive { get { return _isActive; } set { Set(ref _isActive, value); } }
        public bool IsClosing { get { return _isClosing; } set { Set(ref _isClosing, value); } }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
