// Replacement for the maker's ComponentFactory library (not served by any registry): global hotkeys through user32.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ComponentFactory
{
    /// <summary>
    /// Win32方法
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// 热键消息
        /// </summary>
        public const int WM_HOTKEY = 0x0312;

        [DllImport("User32.dll", EntryPoint = "RegisterHotKey")]
        internal static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("User32.dll", EntryPoint = "UnregisterHotKey")]
        internal static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    }

    /// <summary>
    /// 热键帮助
    /// </summary>
    public static class NativeHelpers
    {
        /// <summary>
        /// 热键的修饰键
        /// </summary>
        [Flags]
        public enum HotKeyModifiers
        {
            None = 0,
            Alt = 1,
            Ctrl = 2,
            Shift = 4,
            Win = 8
        }

        /// <summary>
        /// 已注册热键的窗口
        /// </summary>
        private static readonly Dictionary<int, IntPtr> mHotKeyHandles = new Dictionary<int, IntPtr>();

        /// <summary>
        /// 最后一个热键Id
        /// </summary>
        private static int mLastHotKeyId;

        /// <summary>
        /// 注册全局热键
        /// </summary>
        /// <returns>新的热键Id，已被占用时为0</returns>
        public static int RegisterGlobalHotKey(Keys key, HotKeyModifiers modifiers)
        {
            lock (mHotKeyHandles)
            {
                int nHotKeyId = mLastHotKeyId + 1;
                if (!RegisterGlobalHotKey(IntPtr.Zero, nHotKeyId, modifiers, key))
                {
                    return 0;
                }
                mLastHotKeyId = nHotKeyId;
                return nHotKeyId;
            }
        }

        /// <summary>
        /// 在窗口上注册该Id的全局热键（如Ctrl+Alt+A）
        /// </summary>
        public static bool RegisterGlobalHotKey(IntPtr hWnd, int nHotKeyId, string strKey)
        {
            lock (mHotKeyHandles)
            {
                return RegisterGlobalHotKey(hWnd, nHotKeyId, StringToModifiers(strKey), StringToKeys(strKey));
            }
        }

        /// <summary>
        /// 注销全局热键
        /// </summary>
        public static bool UnregisterGlobalHotKey(int nHotKeyId)
        {
            lock (mHotKeyHandles)
            {
                IntPtr hWnd;
                if (!mHotKeyHandles.TryGetValue(nHotKeyId, out hWnd) || !NativeMethods.UnregisterHotKey(hWnd, nHotKeyId))
                {
                    return false;
                }
                mHotKeyHandles.Remove(nHotKeyId);
                return true;
            }
        }

        /// <summary>
        /// 热键文本的按键（如Ctrl+Alt+A的A）
        /// </summary>
        public static Keys StringToKeys(string strKey)
        {
            return (Keys)Enum.Parse(typeof(Keys), strKey.Split('+').Last().Trim(), true);
        }

        /// <summary>
        /// 热键文本的修饰键（如Ctrl+Alt+A的Ctrl、Alt）
        /// </summary>
        public static HotKeyModifiers StringToModifiers(string strKey)
        {
            string[] arParts = strKey.Split('+');
            return arParts.Take(arParts.Length - 1).Aggregate(HotKeyModifiers.None,
                (modifiers, item) => modifiers | (HotKeyModifiers)Enum.Parse(typeof(HotKeyModifiers), item.Trim(), true));
        }

        /// <summary>
        /// 注册热键并记下其窗口
        /// </summary>
        private static bool RegisterGlobalHotKey(IntPtr hWnd, int nHotKeyId, HotKeyModifiers modifiers, Keys key)
        {
            if (!NativeMethods.RegisterHotKey(hWnd, nHotKeyId, (uint)modifiers, (uint)key))
            {
                return false;
            }
            mHotKeyHandles[nHotKeyId] = hWnd;
            return true;
        }
    }
}
