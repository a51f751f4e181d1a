// Stand-in for the game's effects: the frame's fog and light globals, and explosions.
using System.Runtime.CompilerServices;
using UnityEngine;

public class FXManager : MonoBehaviour
{
    public class FXData
    {
        public Color fog = Color.black;
        public float fogMultiplier = 1f, lightOffset, worldBright = 1f;
    }

    public static FXData fxData = new FXData();
    public static bool fullBright;
    public static bool showFog = true;

    private void LateUpdate() => FXRender();

    // Writes the fog and light shader globals from fxData.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FXRender()
    {
        if (fxData == null) return;
        float mult = showFog ? fxData.fogMultiplier : 0f;
        Shader.SetGlobalVector("_FOG", new Vector4(fxData.fog.r, fxData.fog.g, fxData.fog.b, mult));
        Shader.SetGlobalFloat("_FOGMULT", mult);
        Shader.SetGlobalFloat("_LIGHTOFFSET", fxData.lightOffset);
        Shader.SetGlobalFloat("_WORLDBRIGHT", fullBright ? 1f : fxData.worldBright);
    }
}

public class UT_Explosion : MonoBehaviour
{
    private const float Push = 0.5f;
    public float maxDistance = 4f;

    // Pushes the player away from the blast, harder the nearer it is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        ENT_Player player = ENT_Player.playerObject;
        if (player == null) return;
        Vector3 away = player.transform.position - transform.position;
        float distance = away.magnitude;
        if (distance > maxDistance) return;
        Vector3 direction = distance > 0.001f ? away / distance : Vector3.up;
        player.SetDirectionalForce(direction * Push * (1f - distance / maxDistance));
    }
}
