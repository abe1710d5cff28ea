/*
 * Holds one splash window in a static field so any code can show it and later close and dispose
 * it.
 */
using System;
using System.Windows;

namespace webBoreas
{
    public static class Splasher
    {
        private static Window mSplash;
        public static Window Splash
        {
            get => mSplash;
            set => mSplash = value;
        }


        public static void ShowSplash()
        {
            mSplash?.Show();
        }

        public static void CloseSplash()
        {
            // The field stays set after closing, and the window is disposed only if it implements
            // IDisposable.
            if (mSplash == null) return;
            mSplash.Close();

            (mSplash as IDisposable)?.Dispose();
        }


     }
}
