/*
 * Holds per-axis and all-axis lock flags for a named set and saves or loads them through
 * PlayerPrefs as 1 or 0. Keys are the name plus " lock " and the axis.
 */
using System;
namespace SpaceNavigatorDriver
{
    [Serializable]
    public class Locks
    {
        public bool X;
        public bool Y;
        public bool Z;
        public bool All;

        [UnityEngine.SerializeField]
        private string _name;

        public Locks(string name) => _name = name;

        public void Write()
        {

            string s = _name + " lock ";
            UnityEngine.PlayerPrefs.SetInt(s + "X", X ? 1 : 0);
            UnityEngine.PlayerPrefs.SetInt(s + "Y", Y ? 1 : 0);
            UnityEngine.PlayerPrefs.SetInt(s + "Z", Z ? 1 : 0);
            UnityEngine.PlayerPrefs.SetInt(s + "All", All ? 1 : 0);
        }

        public void Read()
        {
            string s = _name + " lock ";
            // Missing keys read as 0, so locks that were never saved load as false, and any stored
            // value other than 1 is also false.
            X = UnityEngine.PlayerPrefs.GetInt(s + "X", 0) == 1;
            Y = UnityEngine.PlayerPrefs.GetInt(s + "Y", 0) == 1;
            Z = UnityEngine.PlayerPrefs.GetInt(s + "Z", 0) == 1;
            All = UnityEngine.PlayerPrefs.GetInt(s + "All", 0) == 1;
        }
    }
}
