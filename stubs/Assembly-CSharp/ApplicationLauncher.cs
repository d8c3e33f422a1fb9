/*
 * Stand-in for the game's toolbar (application launcher), written from the plug-in's calls. It
 * keeps the buttons added with their callbacks, so a host can click them and see their state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KSP.UI.Screens
{
    public class ApplicationLauncher
    {
        [System.Flags]
        public enum AppScenes { FLIGHT = 1 }

        public static bool Ready;
        public static ApplicationLauncher Instance;

        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse,
            Callback onHover, Callback onHoverOut, Callback onEnable, Callback onDisable,
            AppScenes visibleInScenes, Texture2D texture)
        {
            var button = new ApplicationLauncherButton
            {
                onTrue = onTrue, onFalse = onFalse, texture = texture
            };
            Buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) { Buttons.Remove(button); }
    }

    public class ApplicationLauncherButton
    {
        public Callback onTrue, onFalse;
        public Texture2D texture;
        public bool isOn;

        /// <summary>Turns the button on; its on callback runs only when makeCall is true.</summary>
        public void SetTrue(bool makeCall)
        {
            isOn = true;
            if (makeCall) onTrue?.Invoke();
        }

        public void SetFalse(bool makeCall)
        {
            isOn = false;
            if (makeCall) onFalse?.Invoke();
        }
    }
}
