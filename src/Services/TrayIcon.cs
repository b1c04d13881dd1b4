/*
 * Puts a notification-area icon in the tray with a right-click menu whose actions are callbacks
 * supplied by the caller, so the class itself opens no windows. The status text passed in appears
 * as a greyed-out menu label. The copy item puts the given command on the clipboard and confirms
 * it with a balloon. Double-clicking the icon opens the chat, like the bold first menu item.
 * Dispose hides the icon and then releases it.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;

namespace ValdeVo.Services
{
    /// <summary>
    /// 알림 영역(시스템 트레이) 아이콘 + 우클릭 메뉴.
    /// </summary>
    public sealed class TrayIcon : IDisposable
    {
        private readonly NotifyIcon _icon;

        public TrayIcon(string mcpStatus, string mcpCommand, Action openChat, Action openEditor, Action exit)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add(new ToolStripMenuItem("채팅창 열기", null, (_, __) => openChat()) { Font = new Font(menu.Font, System.Drawing.FontStyle.Bold) });
            menu.Items.Add(new ToolStripMenuItem("전문 편집창", null, (_, __) => openEditor()));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem(mcpStatus) { Enabled = false });
            menu.Items.Add(new ToolStripMenuItem("Claude Code 연결 명령 복사", null, (_, __) =>
            {
                // A clipboard failure is swallowed, so this menu click never throws; in that case
                // no balloon is shown either.
                try { System.Windows.Forms.Clipboard.SetText(mcpCommand); ShowBalloon("복사했습니다", mcpCommand); }
                catch { }
            }));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("종료", null, (_, __) => exit()));

            _icon = new NotifyIcon
            {
                Icon = LoadIcon(),
                Text = "ValdeVo",
                ContextMenuStrip = menu,
                Visible = true,
            };
            _icon.DoubleClick += (_, __) => openChat();
        }

        public void ShowBalloon(string title, string text)
        {
            // The balloon uses a 4000 ms timeout and no tooltip icon.
            _icon.ShowBalloonTip(4000, title, text, ToolTipIcon.None);
        }

        private static Icon LoadIcon()
        {
            try
            {
                // Reads the icon from the application's WPF pack resources. If the resource is
                // missing or loading fails, the fallback below is used.
                var info = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/icon.ico"));
                if (info != null) return new Icon(info.Stream);
            }
            catch { }
            return SystemIcons.Application;
        }

        public void Dispose()
        {
            // Hides the icon before disposing it, so it leaves the tray right away.
            _icon.Visible = false;
            _icon.Dispose();
        }
    }
}
