/*
 * Holds one keyboard shortcut: a name, up to two modifiers, a key, a play-once flag and a list of
 * group/playlist actions. It is either loaded from an XML node or created empty by name. Its
 * helpers build display strings, check that a user may trigger every action, and look up the
 * playlist for a group. They also match a pressed key, treating top-row digits and number-pad
 * digits as the same.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Windows.Input;
using System.Windows;

namespace BraraRia
{
    using Acquire;
    using BraraRia.Classes;
    using BraraRia.Configuration;
    using BraraRia.Dialogues;
    using BraraRia.Shared;

    public class CEventKeyboardShortcut
    {
        public string name = "";
        /// <summary>
        /// There are always two slots, and ShortcutStr skips any slot equal to NONE.
        /// </summary>
        public Utils.KeyModifier[] modifiers = new Utils.KeyModifier[2];
        public Key key;
        public bool playOnce;


        // Actions
        public List<KeyValuePair<string, string>> actions = new List<KeyValuePair<string, string>>(); // groupName/playlistname

        public CEventKeyboardShortcut(XmlNode node)
        {
            // A null node leaves the defaults: an empty name, default modifiers and key, and no
            // actions.
            if (node != null)
            {
                name = XmlHelper.GetValue(node, "name", "");
                modifiers[0] = (Utils.KeyModifier)XmlHelper.GetValue(node, "modifier1", 0);
                modifiers[1] = (Utils.KeyModifier)XmlHelper.GetValue(node, "modifier2", 0);
                key = (Key)XmlHelper.GetValue(node, "key", 0);
                playOnce = XmlHelper.GetValue(node, "playonce", false);

                // Each child action node adds one group/playlist pair, and empty strings are the
                // defaults passed to XmlHelper for absent values.
                XmlNodeList items = node.SelectNodes("action");
                foreach (XmlNode item in items)
                {
                    actions.Add(new KeyValuePair<string, string>(XmlHelper.GetValue(item, "group", ""), XmlHelper.GetValue(item, "playlist", "")));
                }
            }
        }

        // Create new
        public CEventKeyboardShortcut(string _name)
        {
            name = _name;
        }

        public string ShortcutStr()
        {
            // With both modifiers NONE and key F5 this returns "F5". Each modifier other than NONE
            // adds its name from KeyModifierName followed by '+'.
            string retStr = "";
            if (modifiers[0] != Utils.KeyModifier.NONE)
                retStr += Utils.KeyModifierName[(int)modifiers[0]] + "+";
            if (modifiers[1] != Utils.KeyModifier.NONE)
                retStr += Utils.KeyModifierName[(int)modifiers[1]] + "+";
            retStr += key.ToString();
            return retStr;
        }

        public string ActionsStr()
        {
            string retStr = "";
            foreach (KeyValuePair<string, string> action in actions)
            {
                retStr += action.Key + " = " + action.Value + "\n";
            }
            // Only the trailing newline is removed, so two actions give two lines with nothing
            // after them, and no actions give an empty string.
            retStr = retStr.TrimEnd('\n');
            return retStr;
        }
        
        /// <summary>
        /// Fails as soon as any action names a group the user may not use, or when a non-admin's
        /// action targets the test playlist. An empty action list is permitted.
        /// </summary>
        public bool Permitted(CUser user)
        {
            foreach (KeyValuePair<string, string> action in actions)
            {
                if (!user.groupAllowed(action.Key)) return false;
                if (!user.isAdmin() && action.Value == CShared.TestPlaylistName) return false;
            }
            return true;
        }

        /// <summary>
        /// The first action for the group wins, so later duplicates are ignored. An empty string is
        /// returned when the group has no action.
        /// </summary>
        public string getActionPlaylist(string groupName)
        {
            foreach (KeyValuePair<string, string> action in actions)
            {
                if(action.Key == groupName)
		            return action.Value;
            }
            return "";
        }


        /// <summary>
        /// An exact match comes first. Otherwise D0..D9 pair with NumPad0..NumPad9 in both
        /// directions, so a shortcut stored as D3 matches NumPad3 and the reverse. Letters and
        /// function keys only match exactly.
        /// </summary>
        public bool KeyMatch(Key _key)
        {
            if(key == _key)
                return true;

            // Number pads / letters can all map to the same kb shortcut
            if(key == Key.D0 || key == Key.NumPad0)
				if(_key == Key.D0 || _key == Key.NumPad0)
					return true;
			
            if(key == Key.D1 || key == Key.NumPad1)
				if(_key == Key.D1 || _key == Key.NumPad1)
					return true;

            if(key == Key.D2 || key == Key.NumPad2)
				if(_key == Key.D2 || _key == Key.NumPad2)
					return true;

            if(key == Key.D3 || key == Key.NumPad3)
				if(_key == Key.D3 || _key == Key.NumPad3)
					return true;

            if(key == Key.D4 || key == Key.NumPad4)
				if(_key == Key.D4 || _key == Key.NumPad4)
					return true;

            if(key == Key.D5 || key == Key.NumPad5)
				if(_key == Key.D5 || _key == Key.NumPad5)
					return true;

            if(key == Key.D6 || key == Key.NumPad6)
				if(_key == Key.D6 || _key == Key.NumPad6)
					return true;

            if(key == Key.D7 || key == Key.NumPad7)
				if(_key == Key.D7 || _key == Key.NumPad7)
					return true;
			
            if(key == Key.D8 || key == Key.NumPad8)
				if(_key == Key.D8 || _key == Key.NumPad8)
					return true;

            if(key == Key.D9 || key == Key.NumPad9)
				if(_key == Key.D9 || _key == Key.NumPad9)
					return true;
			
            return false;
            
        }


        /// <summary>
        /// The index ranges noted beside each row depend on this exact order: 48 keys in all.
        /// </summary>
        public static Key[] Keys = {Key.A, Key.B, Key.C, Key.D, Key.E, Key.F, Key.G, Key.H, Key.I, Key.J, Key.K, Key.L, Key.M, Key.N, Key.O, Key.P, Key.Q, Key.R, Key.S, Key.T, Key.U, Key.V, Key.W, Key.X, Key.Y, Key.Z, // 0-25
                                    Key.D0, Key.D1, Key.D2, Key.D3, Key.D4, Key.D5, Key.D6, Key.D7, Key.D8, Key.D9, // 26-35
                                    Key.F1, Key.F2, Key.F3, Key.F4, Key.F5, Key.F6, Key.F7, Key.F8, Key.F9, Key.F10, Key.F11, Key.F12 // 36-47
			                        };

    }


}
