// Stand-in for what the opening scene holds for the developer tools: the level's fog and light, the
// game's loaded materials with their textures, and more properties on the floor's material.
using UnityEngine;

namespace Game;

public static partial class World
{
    static partial void AddDev(WKAssetDatabase database)
    {
        FXManager.fxData = new FXManager.FXData { fog = new Color(0.3f, 0.32f, 0.35f), fogMultiplier = 2f, lightOffset = 0.1f, worldBright = 1f };

        // The game's textures are not readable from scripts; UI and sprite materials sit beside them.
        var shader = Shader.Find("Dark Machine/SHDR_Base");
        GameMaterial("Rock_Wall", shader, 16, 16, new Color32(110, 96, 80, 255));
        GameMaterial("Metal_Plate", shader, 32, 16, new Color32(70, 80, 90, 255));
        GameMaterial("UI_Panel", Shader.Find("UI/Default"), 4, 4, new Color32(255, 255, 255, 255));
        GameMaterial("Font_Atlas", Shader.Find("Sprites/Default"), 4, 4, new Color32(255, 255, 255, 255));
        new Material(shader) { name = "Glass" }.SetColor("_Color", new Color(0.6f, 0.8f, 0.9f, 0.3f));

        var floor = FirstLevelHolder.level.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
        floor.SetColor("_Color", Color.white);
        floor.SetFloat("_Smoothness", 0.2f);
        floor.SetFloat("_Shimmer", 1f);
        floor.SetTexture("_NoiseTex", Texture2D.grayTexture);
    }

    // A material with a main texture of one colour and darker odd rows.
    static void GameMaterial(string name, Shader shader, int width, int height, Color32 colour)
    {
        var tex = new Texture2D(width, height) { name = "T_" + name };
        var pixels = new Color32[width * height];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = i / width % 2 == 0 ? colour : new Color32((byte)(colour.r / 2), (byte)(colour.g / 2), (byte)(colour.b / 2), colour.a);
        tex.SetPixels32(pixels);
        tex.Apply(false, true);
        new Material(shader) { name = name }.SetTexture("_MainTex", tex);
    }
}
