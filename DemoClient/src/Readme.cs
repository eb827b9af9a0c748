/*
 * Asset holding an icon, a title and headed text sections with links.
 */
using UnityEngine;
using System;


public class Readme : ScriptableObject
{
    public Texture2D icon;
    public string title;
    public Section[] sections;
    public bool loadedLayout;

    [Serializable]
    public class Section
    {
        public string heading, text, linkText, url;
    }
}
