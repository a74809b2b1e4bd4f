/*
 * Holds the per-user file paths for view settings, alarm schedule, last-run version, auto-login
 * and alarm suppression, plus the model path and the auto-login record.
 */
using LibVLCSharp.Shared;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace HikvisionDVRViewer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static initializers run in textual order, so this must stay above the paths built from
        /// it.
        /// </summary>
        private static readonly string AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SafeAlarmAI");

        private static readonly string CONFIG_FILE = Path.Combine(AppDataFolder, "view_settings.txt");
        private static readonly string ALARM_SCHEDULE_FILE = Path.Combine(AppDataFolder, "alarm_schedule.txt");
        private static readonly string VERSION_HISTORY_FILE = Path.Combine(AppDataFolder, "last_run_version.txt");
        private static readonly string AUTO_LOGIN_FILE = Path.Combine(AppDataFolder, "autologin.json");
        private static readonly string ALARM_DONT_SHOW_FILE = Path.Combine(AppDataFolder, "alarm_dont_show.txt");
        /// <summary>
        /// Read from the application's base directory, not the per-user folder.
        /// </summary>
        private static readonly string YOLO_MODEL_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "yolo26m.onnx");

        /// <summary>
        /// Has a parameterless constructor and public setters, which System.Text.Json needs to
        /// populate it.
        /// </summary>
        public class AutoLoginData
        {
            public bool IsAutoLogin { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
        }
    }
}
