/*
 * Lists recent change-history entries in a grid and can open the history folder in Explorer.
 * Entries are loaded once in the constructor through ChangeHistoryService.LoadRecent(500) and
 * mapped to HistoryRowVm rows that hold strings ready for display. The window does not reload
 * later, so entries recorded while it is open do not appear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using ValdeVo.Models;
using ValdeVo.Services;

namespace ValdeVo.Views
{
    /// <summary>
    /// DataGrid 행 바인딩용 ViewModel.
    /// ChangeHistoryEntry 필드명이 바뀌어도 DataGrid 바인딩은 여기에서만 유지된다.
    /// </summary>
    internal class HistoryRowVm
    {
        public HistoryRowVm(ChangeHistoryEntry e)
        {
            // Only the time of day is kept, so entries from different days that share the same
            // time look identical in the grid.
            TimestampStr     = e.Timestamp.ToString("HH:mm:ss");
            PresentationName = e.PresentationName;
            ChangeType       = e.ChangeType;
            SlideIndex       = e.SlideIndex;
            ShapeName        = e.ShapeName;
            OldValueShort    = Truncate(e.OldValue, 50);
            NewValueShort    = Truncate(e.NewValue, 50);
        }

        public string TimestampStr     { get; }
        public string PresentationName { get; }
        public string ChangeType       { get; }
        public int    SlideIndex       { get; }
        public string ShapeName        { get; }
        public string OldValueShort    { get; }
        public string NewValueShort    { get; }

        /// <summary>
        /// The result never exceeds max characters: a 60-character value becomes its first 49
        /// characters plus the ellipsis, 50 in all.
        /// </summary>
        private static string Truncate(string s, int max)
            => s.Length > max ? s[..(max - 1)] + "…" : s;
    }

    public partial class HistoryWindow : Window
    {
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd, int attr, ref int value, int size);

        public HistoryWindow()
        {
            InitializeComponent();
            Title = "변경 이력";

            SourceInitialized += (_, _) =>
            {
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                int useDark = 1;
                DwmSetWindowAttribute(hwnd, 20, ref useDark, sizeof(int));
            };

            // 500 is passed as the limit on how many entries the service returns.
            IReadOnlyList<ChangeHistoryEntry> entries = ChangeHistoryService.LoadRecent(500);
            HistoryGrid.ItemsSource = entries.Select(e => new HistoryRowVm(e)).ToList();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            string dir = ChangeHistoryService.GetHistoryDirectory();
            // If the folder does not exist, nothing happens and the user is not told.
            if (Directory.Exists(dir))
                Process.Start(new ProcessStartInfo("explorer.exe", dir) { UseShellExecute = true });
        }
    }
}
