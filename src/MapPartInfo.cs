using System;
using System.Collections.Generic;
using UnityEngine;

namespace WKMapLoader;

/// <summary>
/// One generated mesh GameObject as seen by tag behaviours.
/// </summary>
public class MapPartInfo
{
    public GameObject GameObject;
    public string Name;
    public IReadOnlyList<string> Tags;
    public Bounds LocalBounds;
    public Vector3 Scale;
    public int SolidLayer;
    public string MapName;

    /// <summary>
    /// Matches by the tag's leading word without case, so a tag with arguments still counts.
    /// </summary>
    public bool Has(string word) => Find(word) != null;

    /// <summary>The full tag that starts with 'word', or null.</summary>
    public string Find(string word)
    {
        // The first matching tag wins when a word appears more than once.
        foreach (var t in Tags)
            if (string.Equals(WKMapLoader.Tags.Word(t), word, StringComparison.OrdinalIgnoreCase))
                return t;
        return null;
    }

    /// <summary>Arguments of the tag 'word', or empty.</summary>
    public string[] Args(string word)
    {
        var t = Find(word);
        // Gives an empty array, never null, so callers can index-check without a null test.
        return t == null ? Array.Empty<string>() : WKMapLoader.Tags.Args(t);
    }
}
