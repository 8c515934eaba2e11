/*
 * Parses each typed line into a command word and its rest, then either drives the game as a tester
 * would or forwards the line to the RoR2 console. Run returns false only for quit, and Program
 * stops its frame loop on that. The window commands find the BazaarLoadoutUI object by name and
 * walk its Window children by name suffix. They read text and colours back through Text and Gold,
 * which turn a missing transform into an empty string or false rather than failing. click and
 * hover find their target through Named, which takes a slash path of parent names.
 */
using System;
using System.Linq;
using RoR2;
using RoR2.UI;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace HostGame
{
    // A typed line does what the game does for it; any other line goes to the console, sent as
    // this machine's player.
    internal static class Lines
    {
        // False for quit.
        internal static bool Run(string line)
        {
            // Splits into at most two parts, the command word and everything after it, so 'give
            // Ammo 3' gives 'give' and 'Ammo 3'; the rest is trimmed next in case it starts with
            // extra spaces. An empty or all-space line gives no words at all.
            string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            // FirstOrDefault gives null for an empty line, which the first case treats as a no-op
            // that still returns true.
            switch (words.FirstOrDefault())
            {
                case null:
                    break;
                case "quit":
                    return false;
                case "stage":
                    // Only the server may start a stage; on a joined client the line is refused
                    // here and never reaches the game.
                    if (NetworkServer.active)
                    {
                        Game.StartStage(rest);
                    }
                    else
                    {
                        World.Say("Only the host changes stage.");
                    }
                    break;
                case "use":
                    Use();
                    break;
                case "ui":
                    PrintWindow();
                    break;
                case "click":
                    // Named may return null; the null-conditional and Unity's bool conversion send
                    // both a missing object and one without a Button to the message.
                    Button button = Named(rest)?.GetComponent<Button>();
                    if (button)
                    {
                        button.onClick.Invoke();
                    }
                    else
                    {
                        World.Say($"Nothing to click called {rest}.");
                    }
                    break;
                case "hover":
                    EventTrigger trigger = Named(rest)?.GetComponent<EventTrigger>();
                    // The triggers are copied to an array first, so a callback that edits the list
                    // cannot break the enumeration. A missing object or one without an
                    // EventTrigger iterates nothing and prints nothing. Only PointerEnter entries
                    // fire, each given a bare BaseEventData.
                    foreach (EventTrigger.Entry entry in trigger ? trigger.triggers.ToArray() : new EventTrigger.Entry[0])
                    {
                        if (entry.eventID == EventTriggerType.PointerEnter)
                        {
                            entry.callback.Invoke(new BaseEventData());
                        }
                    }
                    break;
                case "key":
                    // The parse ignores case, so 'key escape' matches KeyCode.Escape;
                    // Enum.TryParse also accepts a numeric string.
                    if (Enum.TryParse(rest, true, out KeyCode key))
                    {
                        Game.Press(key);
                    }
                    else
                    {
                        World.Say($"No key called {rest}.");
                    }
                    break;
                case "hurt":
                case "give":
                    // With an empty rest, Split gives one empty string, so args[0] always exists
                    // and Change falls through to its usage message.
                    Change(words[0], rest.Split(' '));
                    break;
                case "status":
                    Status();
                    break;
                default:
                    // Any unknown first word sends the whole trimmed line, arguments included, to
                    // the console as the local player.
                    RoR2.Console.instance.SubmitCmd(World.Local, line.Trim());
                    break;
            }
            return true;
        }

        // The local player's Interactor, on the nearest interactable within reach.
        static void Use()
        {
            CharacterBody body = World.Local.master.GetBody();
            Interactor interactor = body ? body.GetComponent<Interactor>() : null;
            GameObject target = null;
            // Reach starts at the Interactor's maxInteractionDistance and shrinks to each closer
            // hit, so the loop ends on the closest IInteractable inside reach. With no body or no
            // Interactor, every candidate fails the check and nothing is used.
            float nearest = interactor ? interactor.maxInteractionDistance : 0f;
            foreach (GameObject obj in Game.Objects)
            {
                BoxCollider box = obj.GetComponent<BoxCollider>();
                // Only objects with both a BoxCollider and an IInteractable count. Because the
                // test is <=, a tie goes to the object found later.
                if (interactor && box && obj.GetComponent<IInteractable>() != null && Distance(box, body.footPosition) <= nearest)
                {
                    nearest = Distance(box, body.footPosition);
                    target = obj;
                }
            }
            if (!target)
            {
                World.Say("Nothing to use within reach.");
                return;
            }
            // Prints the prompt text the player would see before the interaction is attempted.
            World.Say($"{World.Local.userName}: {target.GetComponent<IInteractable>().GetContextString(interactor)}");
            interactor.AttemptInteraction(target);
        }

        /// <summary>
        /// Distance from a point to a box: on each axis, how far the point lies beyond the
        /// half-size, zero when inside. The box is treated as unrotated and unscaled. Example:
        /// centre (0,0,12), size (20,1,18), point (0,0,0) gives dz = 12 - 9 = 3 and the other axes
        /// 0, so the result is 3.
        /// </summary>
        static float Distance(BoxCollider box, Vector3 point)
        {
            Vector3 center = box.transform.position + box.center;
            float dx = Math.Max(Math.Abs(point.x - center.x) - box.size.x / 2, 0f);
            float dy = Math.Max(Math.Abs(point.y - center.y) - box.size.y / 2, 0f);
            float dz = Math.Max(Math.Abs(point.z - center.z) - box.size.z / 2, 0f);
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        // hurt <amount>, give <item> [count]: the host's game keeps health and items.
        static void Change(string verb, string[] args)
        {
            CharacterBody body = World.Local.master.GetBody();
            // Refused on a client, or when the local player has no body; the host only changes its
            // own local player's body.
            if (!NetworkServer.active || !body)
            {
                World.Say("Only the host's game changes health and items.");
                return;
            }
            if (verb == "hurt" && float.TryParse(args[0], out float damage))
            {
                // Health is floored at 1, so hurt never kills: health 110 hurt by 500 leaves 1.
                body.healthComponent.health = Math.Max(1f, body.healthComponent.health - damage);
                World.Say($"{World.Local.userName} is at {body.healthComponent.health:0}/{body.healthComponent.fullHealth:0}.");
            }
            else if (verb == "give" && World.Items.TryGetValue(args[0], out ItemIndex item))
            {
                // The count defaults to 1 when it is missing or unparsable; any parsed number,
                // zero or negative included, goes to GiveItem unchanged. Item names match
                // regardless of case because Items uses OrdinalIgnoreCase.
                int count = args.Length > 1 && int.TryParse(args[1], out int n) ? n : 1;
                body.master.inventory.GiveItem(item, count);
                World.Say($"{World.Local.userName} picks up {count} {Language.GetString(ItemCatalog.GetItemDef(item).nameToken)}.");
            }
            else
            {
                // The give usage lists every item name registered in Items.
                World.Say(verb == "hurt" ? "Usage: hurt <amount>" : "Usage: give <" + string.Join("|", World.Items.Keys) + "> [count]");
            }
        }

        // Each player's body, and on the host its health, skills, skin and items; the HUD; the station.
        static void Status()
        {
            foreach (NetworkUser user in World.Players)
            {
                CharacterBody body = user.master.GetBody();
                // '(you)' marks the player that has a LocalUser, the one this machine plays.
                string line = user.userName + (user.localUser != null ? " (you): " : ": ") + (body ? BodyCatalog.GetBodyName(body.bodyIndex) + " at " + body.footPosition : "no body");
                // Health, skills, skin and items are added only on the host; a client prints just
                // the body name and position.
                if (body && NetworkServer.active)
                {
                    SkinDef skin = SkinCatalog.GetBodySkinDef(body.bodyIndex, (int)body.skinIndex);
                    // Each item with a count above zero becomes a phrase such as '2 Handgun Ammo',
                    // in the order of Items' values.
                    var items = World.Items.Values.Where(item => user.master.inventory.GetItemCount(item) > 0)
                        .Select(item => user.master.inventory.GetItemCount(item) + " " + Language.GetString(ItemCatalog.GetItemDef(item).nameToken)).ToList();
                    line += $", health {body.healthComponent.health:0}/{body.healthComponent.fullHealth:0}"
                        + ", skills " + string.Join(", ", body.GetComponents<GenericSkill>().Select(slot => slot.skillDef.skillName))
                        + ", skin " + (skin ? Language.GetString(skin.nameToken) : "none")
                        + ", items " + (items.Count > 0 ? string.Join(", ", items) : "none");
                }
                World.Say(line);
            }
            foreach (HUD hud in HUD.readOnlyInstanceList)
            {
                // Lists the direct children of each HUD's main container, such as HealthBar and
                // SkillIcons and any DanteStyleMeter widgets added later.
                World.Say("HUD: " + string.Join(", ", Enumerable.Range(0, hud.mainContainer.transform.childCount).Select(i => hud.mainContainer.transform.GetChild(i).name)));
            }

            // The station is taken to be the first object that has an IInteractable.
            GameObject station = Game.Objects.FirstOrDefault(obj => obj.GetComponent<IInteractable>() != null);
            if (!station)
            {
                World.Say("station: none");
                return;
            }
            Transform visual = station.transform.Find("StationVisual");
            Transform glow = station.transform.Find("StationGlow");
            Highlight outline = station.GetComponent<Highlight>();
            // A StationVisual with no children reads as the placeholder cube. Otherwise every
            // renderer under it is named, inactive ones included.
            string look = !visual ? "no visual" : visual.childCount == 0 ? "placeholder cube"
                : "model " + string.Join(" + ", visual.gameObject.GetComponentsInChildren<Renderer>(true).Select(r => r.name));
            World.Say($"station: at {station.transform.position}, facing {station.transform.eulerAngles.y:0} deg; {look}; outline "
                + (outline && outline.isOn ? "on" : "off") + "; light " + (glow ? glow.GetComponent<Light>().intensity.ToString("0.00") : "none"));
        }

        // The open window as a player reads it: * marks what is highlighted.
        static void PrintWindow()
        {
            // The window is the Window child of a root named BazaarLoadoutUI; if either is
            // missing, no window is open.
            GameObject root = Game.Objects.FirstOrDefault(obj => obj.name == "BazaarLoadoutUI");
            Transform window = root ? root.transform.Find("Window") : null;
            if (!window)
            {
                World.Say("No window is open.");
                return;
            }
            for (int i = 0; i < window.childCount; i++)
            {
                Transform part = window.GetChild(i);
                // Rows are told apart by name. A name ending in Header prints its label and a
                // checkbox marked x when the toggle box is gold. A name ending in Area prints one
                // line per entry under Viewport/Content. Buttons lists its children's names, and
                // any other row prints its text, with a prefix for Status.
                if (part.name.EndsWith("Header"))
                {
                    World.Say($"{Text(part.Find("Label"))}    [{(Gold(part.Find("Toggle/Box")) ? "x" : " ")}] {Text(part.Find("Toggle/Caption"))}");
                }
                else if (part.name.EndsWith("Area"))
                {
                    Transform content = part.Find("Viewport/Content");
                    for (int j = 0; j < content.childCount; j++)
                    {
                        World.Say("  " + Entry(content.GetChild(j)));
                    }
                }
                else
                {
                    World.Say(part.name == "Buttons" ? "  " + string.Join(", ", Enumerable.Range(0, part.childCount).Select(j => part.GetChild(j).name))
                        : (part.name == "Status" ? "status: " : "") + Text(part));
                }
            }
        }

        // A survivor, a row of choices (locked ones marked), or the note.
        static string Entry(Transform entry)
        {
            Transform choices = entry.Find("Choices");
            // An entry without a Choices child is a single item: its name and label, starred when
            // the entry itself is gold.
            if (!choices)
            {
                return entry.name + ": " + Text(entry.Find("Label")) + (Gold(entry) ? " *" : "");
            }
            return entry.name + ": " + string.Join(", ", Enumerable.Range(0, choices.childCount).Select(j =>
            {
                Transform choice = choices.GetChild(j);
                Image icon = choice.Find("Icon")?.GetComponent<Image>();
                // Locked is read from colour: a background whose red is below 0.15, or an icon
                // that is not fully opaque. Choices with an icon print the sprite's name, others
                // their label.
                bool locked = choice.GetComponent<Image>().color.r < 0.15f || (icon && icon.color.a < 1f);
                return choice.name + " " + (icon ? icon.sprite.name : Text(choice.Find("Label"))) + (locked ? " (locked)" : "") + (Gold(choice) ? " *" : "");
            }));
        }

        static string Text(Transform t)
        {
            // A missing transform or TextMeshProUGUI yields "", so a row with absent parts still
            // prints.
            TextMeshProUGUI text = t ? t.GetComponent<TextMeshProUGUI>() : null;
            return text ? text.text : "";
        }

        static bool Gold(Transform t)
        {
            Image image = t ? t.GetComponent<Image>() : null;
            // Highlight means gold: red above 0.8 and blue below 0.3, so (1, 0.84, 0) counts and
            // white (1, 1, 1) does not. A missing transform or Image reads as false.
            return image && image.color.r > 0.8f && image.color.b < 0.3f;
        }

        // By name, or by names of some of its parents too: Row_Skin/Choice_1.
        static GameObject Named(string path)
        {
            string[] names = path.Split('/');
            // Candidates are the objects named after the last path segment; each one is checked
            // against the earlier names by walking up its parents.
            foreach (GameObject obj in Game.Objects.Where(obj => obj.name == names[names.Length - 1]))
            {
                int left = names.Length - 1;
                // Walks up from the parent, matching the remaining names from right to left; a
                // parent that does not match is skipped, so a listed name may be any ancestor. For
                // Row_Skin/Choice_1, left starts at 1 and reaches 0 at the first ancestor named
                // Row_Skin.
                for (Transform t = obj.transform.parent; t && left > 0; t = t.parent)
                {
                    left -= t.name == names[left - 1] ? 1 : 0;
                }
                // Only a full match is returned; otherwise the next object with that name is
                // tried, and if none matches the result is null.
                if (left == 0)
                {
                    return obj;
                }
            }
            return null;
        }
    }
}
