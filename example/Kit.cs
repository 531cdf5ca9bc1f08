/*
 * Builds GameObjects the way a saved scene would hold them, so that scene builders can assemble
 * scenes by hand. Make, Ui and Ui<T> all end in Place, which sets the parent and the active state.
 * Label, Blank and Blanks add text and blank art on top of that. OnTap and OnClick attach click
 * calls, named by string, to a target. Fill runs last over a component and gives each reference
 * field still left empty a blank object.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Makes objects the way a Unity scene holds them: UI objects with a RectTransform, blank art,
    /// and the persistent click calls that a scene stores for its buttons.
    /// </summary>
    public static class Kit
    {
        /// <summary>
        /// Creates a plain object with an ordinary Transform, used for world-space things such as
        /// cameras, managers and prefab parts. A null parent leaves it at the scene root.
        /// </summary>
        public static GameObject Make(string name, Transform parent = null, bool active = true)
        {
            return Place(new GameObject(name), parent, active);
        }

        /// <summary>
        /// Adds RectTransform at construction, so the object is a UI element from the start.
        /// </summary>
        public static GameObject Ui(string name, Transform parent, bool active = true)
        {
            return Place(new GameObject(name, typeof(RectTransform)), parent, active);
        }

        /// <summary>
        /// Adds the component after Place, so it lands on an object that is already parented and in
        /// its final active state.
        /// </summary>
        public static T Ui<T>(string name, Transform parent, bool active = true) where T : Component
        {
            return Ui(name, parent, active).AddComponent<T>();
        }

        static GameObject Place(GameObject go, Transform parent, bool active)
        {
            if (parent != null)
            {
                // worldPositionStays is false, so the new object keeps its identity local
                // position, rotation and scale and sits at its parent's origin.
                go.transform.SetParent(parent, false);
            }
            // Applied on every call, so passing active as false gives an object that exists but
            // stays inactive until something enables it.
            go.SetActive(active);
            return go;
        }

        public static Text Label(string name, Transform parent, string text = "")
        {
            Text label = Ui<Text>(name, parent);
            label.text = text;
            return label;
        }

        /// <summary>
        /// An EventTrigger whose pointer click calls method on target, as the scene's triggers do.
        /// </summary>
        public static EventTrigger OnTap(GameObject go, UnityEngine.Object target, string method, string argument = null)
        {
            // Reuses an EventTrigger that is already on the object, so repeated calls add more
            // click entries to one trigger instead of stacking triggers.
            EventTrigger trigger = go.GetComponent<EventTrigger>() ?? go.AddComponent<EventTrigger>();
            var entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
            // The method is named by a string, so if the target's method is renamed, every
            // caller's string must change too.
            entry.callback.AddPersistentListener(target, method, argument);
            trigger.triggers.Add(entry);
            return trigger;
        }

        public static Button OnClick(GameObject go, UnityEngine.Object target, string method, string argument = null)
        {
            // Like OnTap, this reuses an existing Button, so each call adds one more listener to
            // its onClick.
            Button button = go.GetComponent<Button>() ?? go.AddComponent<Button>();
            button.onClick.AddPersistentListener(target, method, argument);
            return button;
        }

        public static Sprite Blank(string name)
        {
            // Uses a 1×1 texture with a rect covering it and a centred pivot, which is enough for
            // code that only needs a non-null Sprite.
            Sprite sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        public static Sprite[] Blanks(string name, int count)
        {
            var sprites = new Sprite[count];
            for (int i = 0; i < count; i++)
            {
                // Each name is the prefix plus the index, so Blanks("MultiplyerEmoji", 2) gives
                // MultiplyerEmoji0 and MultiplyerEmoji1; a count of 0 gives an empty array.
                sprites[i] = Blank(name + i);
            }
            return sprites;
        }

        /// <summary>
        /// Gives every still-empty public reference field of the component a blank object named
        /// after the field, under the component's object (or under parent when given).
        /// </summary>
        public static void Fill(Component component, Transform parent = null)
        {
            // Blank objects go under the component's own object unless a separate holder is
            // passed, which lets a caller keep them under an inactive parent.
            parent = parent ?? component.transform;
            foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // Skips value types and any field that is already set. Equals(null) also treats a
                // destroyed Unity object as empty, which a plain is-null test would miss.
                if (field.FieldType.IsValueType || !(field.GetValue(component) is null || field.GetValue(component).Equals(null)))
                {
                    continue;
                }
                Type type = field.FieldType;
                object value = null;
                if (type == typeof(GameObject))
                {
                    value = Ui(field.Name, parent);
                }
                else if (type == typeof(Transform) || type == typeof(RectTransform))
                {
                    // Both Transform and RectTransform fields get the RectTransform of a new UI
                    // object, which fits either field type.
                    value = Ui(field.Name, parent).transform;
                }
                else if (typeof(Component).IsAssignableFrom(type) && !type.IsAbstract)
                {
                    // Any other concrete component type is added to its own new UI object.
                    // Abstract types are excluded because AddComponent cannot create them, so
                    // those fields stay null.
                    value = Ui(field.Name, parent).AddComponent(type);
                }
                else if (type == typeof(Sprite))
                {
                    value = Blank(field.Name);
                }
                else if (type == typeof(Material))
                {
                    value = new Material((Shader)null) { name = field.Name };
                }
                // If the field type matches no branch, arrays included, value stays null and the
                // field is left unchanged.
                if (value != null)
                {
                    field.SetValue(component, value);
                }
            }
        }
    }
}
