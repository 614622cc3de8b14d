using System;
using System.Globalization;
using System.IO;
using Firewall.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Firewall.Host
{
    /// <summary>
    /// The start: builds the scenes in code and runs the frame loop on typed commands, one a line.
    /// </summary>
    public static class Program
    {
        private static GameObject hovered;
        private static int sceneLoadFrame = -1;

        public static void Boot()
        {
            Engine.Reset();
            SceneKit.ForgetBars();
            hovered = null;
            sceneLoadFrame = -1;
            Engine.RegisterScene("MainMenu", MainMenuScene.Build);
            Engine.RegisterScene("Game", GameScene.Build);
            SceneManager.sceneUnloaded += _ => sceneLoadFrame = Time.frameCount;
            Engine.RunStartupMethods(typeof(Loc).Assembly);
            Engine.LoadSceneNow("MainMenu");
            // A scene is first shown after its first frame, which runs Start, as in Unity.
            Engine.Step();
        }

        /// <summary>Runs one command; false once the program should end.</summary>
        public static bool Execute(string line, TextWriter output)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            string arg = words.Length > 1 ? words[1] : "";
            switch (words[0])
            {
                case "quit":
                    return false;
                case "wait":
                    if (float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float s)) Engine.Wait(s);
                    else output.WriteLine("bad number " + arg);
                    break;
                case "press":
                case "hold":
                case "release":
                    if (!TryKey(arg, out Key key))
                    {
                        output.WriteLine("unknown key " + arg);
                        break;
                    }
                    if (words[0] != "release") Keyboard.Press(key);
                    if (words[0] == "press") Engine.Step();
                    if (words[0] != "hold") Keyboard.Release(key);
                    Engine.Step();
                    break;
                case "click":
                    Act<Button>(arg, output, b =>
                    {
                        if (b.isActiveAndEnabled && b.IsInteractable()) b.onClick.Invoke();
                        else output.WriteLine(arg + " is not interactable");
                    });
                    break;
                case "slide":
                    float v = 0f;
                    if (words.Length < 3 || !float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        output.WriteLine("bad number");
                    else Act<Slider>(arg, output, sl => sl.value = v);
                    break;
                case "hover":
                    Act<Transform>(arg, output, t => Hover(t.gameObject));
                    break;
                case "select":
                    Act<Transform>(arg, output, t =>
                    {
                        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(t.gameObject);
                    });
                    break;
                case "screen":
                    Screen(output);
                    break;
                default:
                    output.WriteLine("unknown command");
                    break;
            }
            // A scene loaded by the command's last frame is shown after its own first frame.
            if (sceneLoadFrame == Time.frameCount && !Engine.QuitRequested) Engine.Step();
            return !Engine.QuitRequested;
        }

        private static bool TryKey(string name, out Key key)
        {
            switch (name)
            {
                case "w": key = Key.W; return true;
                case "a": key = Key.A; return true;
                case "s": key = Key.S; return true;
                case "d": key = Key.D; return true;
                case "up": key = Key.UpArrow; return true;
                case "down": key = Key.DownArrow; return true;
                case "left": key = Key.LeftArrow; return true;
                case "right": key = Key.RightArrow; return true;
                case "1": key = Key.Digit1; return true;
                case "2": key = Key.Digit2; return true;
                case "3": key = Key.Digit3; return true;
                case "4": key = Key.Digit4; return true;
                case "escape": key = Key.Escape; return true;
                case "enter": key = Key.Enter; return true;
                case "alt": key = Key.LeftAlt; return true;
                default: key = Key.W; return false;
            }
        }

        /// <summary>Does `act` on the first T of an active object named `name`, then runs one frame.</summary>
        private static void Act<T>(string name, TextWriter output, Action<T> act) where T : Component
        {
            foreach (GameObject go in Engine.AllObjects)
            {
                T c = go.name == name && go.activeInHierarchy ? go.GetComponent<T>() : null;
                if (c == null) continue;
                act(c);
                Engine.Step();
                return;
            }
            output.WriteLine("no " + name + " on screen");
        }

        private static void Hover(GameObject go)
        {
            if (hovered != null && hovered != go)
                foreach (IPointerExitHandler h in hovered.GetComponents<IPointerExitHandler>())
                    h.OnPointerExit(new PointerEventData(EventSystem.current));
            hovered = go;
            foreach (IPointerEnterHandler h in go.GetComponents<IPointerEnterHandler>())
                h.OnPointerEnter(new PointerEventData(EventSystem.current));
        }

        private static void Screen(TextWriter output)
        {
            foreach (GameObject go in Engine.AllObjects)
                if (go.activeInHierarchy)
                    foreach (TMP_Text t in go.GetComponents<TMP_Text>())
                        if (t.enabled) output.WriteLine(go.name + ": " + (t.text ?? "").Replace("\n", "\\n"));
            foreach (GameObject go in Engine.AllObjects)
                if (go.activeInHierarchy)
                    foreach (Image i in go.GetComponents<Image>())
                        if (i.enabled && SceneKit.IsBar(i))
                            output.WriteLine(go.name + ": fill " + i.fillAmount.ToString("0.00", CultureInfo.InvariantCulture));
        }

        public static int Main(string[] args)
        {
            Boot();
            TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                try
                {
                    if (!Execute(line, Console.Out)) break;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
            // The engine writes PlayerPrefs when the program ends.
            PlayerPrefs.Save();
            return 0;
        }
    }
}
