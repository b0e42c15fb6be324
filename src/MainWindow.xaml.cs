/*
 * Watches the Kinect runtime's sensor collection. On load it records each sensor's current status
 * and subscribes to changes, and every status, initial or later, goes through ShowStatus on the UI
 * thread. ShowStatus appends a log row, then either forwards the status to that sensor's open
 * window or, for a connected sensor without one, opens a window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Kinect;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    /// <summary>
    /// The --explorer window: lists every sensor status it sees and opens one field window for
    /// each connected sensor.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// An entry exists from the moment a window is created until that window raises Closed.
        /// </summary>
        private readonly Dictionary<KinectSensor, KinectWindow> sensorWindows = new Dictionary<KinectSensor, KinectWindow>();

        public MainWindow()
        {
            // Created before the XAML loads, so the collection exists by the time bindings look at
            // it.
            StatusItems = new ObservableCollection<KinectStatusItem>();
            InitializeComponent();
            DataContext = this;
        }

        public ObservableCollection<KinectStatusItem> StatusItems { get; private set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            KinectSensor.KinectSensors.StatusChanged += KinectSensors_StatusChanged;
            foreach (KinectSensor sensor in KinectSensor.KinectSensors)
            {
                ShowStatus(sensor, sensor.Status);
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Detaching stops the runtime's collection from calling back into a closed window.
            KinectSensor.KinectSensors.StatusChanged -= KinectSensors_StatusChanged;
        }

        private void KinectSensors_StatusChanged(object sender, StatusChangedEventArgs e)
        {
            // The runtime may raise this off the UI thread.
            Dispatcher.BeginInvoke((Action)delegate { ShowStatus(e.Sensor, e.Status); });
        }

        private void ShowStatus(KinectSensor sensor, KinectStatus status)
        {
            StatusItems.Add(new KinectStatusItem { Id = sensor.DeviceConnectionId, Status = status, DateTime = DateTime.Now });

            KinectWindow window;
            // An existing window receives every later status, including disconnects; it is not
            // closed here.
            if (sensorWindows.TryGetValue(sensor, out window))
            {
                window.StatusChanged(status);
            }
            else if (status == KinectStatus.Connected)
            {
                window = new KinectWindow { KinectSensor = sensor };
                // Removing the entry on close lets a later Connected status open a fresh window
                // for the same sensor.
                window.Closed += delegate { sensorWindows.Remove(sensor); };
                sensorWindows.Add(sensor, window);
                window.Show();
            }
        }
    }
}
