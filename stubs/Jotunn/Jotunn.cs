// Stand-in for Jotunn (the mod library can't be had here): its GUID, the GUI manager's widget factories
// over the UnityEngine.UI stand-ins, and the configuration sync event, raised when the host's
// server sends its settings.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
    }

    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>Called when the server's admin-only settings arrive.</summary>
        public static void ReceiveServerConfiguration(bool initial) =>
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial });
    }

    public class GUIManager
    {
        private static GUIManager s_instance;

        public static GUIManager Instance => s_instance ?? (s_instance = new GUIManager());

        /// <summary>The front canvas, made by the host when its GUI starts.</summary>
        public static GameObject CustomGUIFront { get; set; }

        public Font AveriaSerif { get; } = new Font { name = "AveriaSerifLibre-Regular" };
        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };
        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f);

        /// <summary>Nothing here reads the game's input, so there is nothing to block.</summary>
        public static void BlockInput(bool block)
        {
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            // The panel is a bare rectangle: draggable is ignored and no wood image is added,
            // unlike Jotunn, which draws the panel and can make it draggable.
            return CreateRect("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            // The outline, outlineColor and addContentSizeFitter arguments are ignored, unlike
            // Jotunn, which adds an outline and a size fitter when asked.
            GameObject obj = CreateRect("Text", parent, anchorMin, anchorMax, position, width, height);
            Text label = obj.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            return obj;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            GameObject obj = CreateRect("InputField", parent, anchorMin, anchorMax, position, width, height);
            InputField field = obj.AddComponent<InputField>();
            field.contentType = contentType;
            field.placeholder = CreateText(placeholderText, obj.transform, anchorMin, anchorMax, Vector2.zero, AveriaSerif, fontSize, Color.white, false, Color.black, width, height, false).GetComponent<Text>();
            return obj;
        }

        public GameObject CreateDropDown(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, int fontSize, float width, float height)
        {
            GameObject obj = CreateRect("Dropdown", parent, anchorMin, anchorMax, position, width, height);
            obj.AddComponent<Dropdown>();
            return obj;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject obj = CreateRect("Button", parent, anchorMin, anchorMax, position, width, height);
            obj.AddComponent<Button>();
            CreateText(text, obj.transform, anchorMin, anchorMax, Vector2.zero, AveriaSerifBold, 16, Color.white, false, Color.black, width, height, false);
            return obj;
        }

        private static GameObject CreateRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            RectTransform rect = obj.AddComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return obj;
        }
    }
}
