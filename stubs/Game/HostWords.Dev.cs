// The host words for the developer tools: running, jumping, explosions, the player's motion, and the
// game's fog and light with the shader globals they end in.
using System;
using System.Globalization;
using UnityEngine;

namespace Game;

public partial class Host
{
    partial void DevWord(string word, string[] a, ref bool done)
    {
        var player = ENT_Player.playerObject;
        switch (word)
        {
            case "sprint":
                // Holds forward and sprint; with 'jump', jumps at the end and holds on to the landing.
                player.moveInput = Vector3.forward;
                player.sprintInput = true;
                EngineLoop.RunSeconds(F(a[0]));
                if (a.Length > 1 && a[1] == "jump")
                {
                    player.Jump();
                    float until = Time.time + 10f;
                    do EngineLoop.Frame(); while (!player.IsGrounded(false) && Time.time < until);
                }
                player.moveInput = Vector3.zero;
                player.sprintInput = false;
                Console.WriteLine($"[Host] sprinted to {player.transform.position}");
                done = true;
                break;
            case "jump":
                player.Jump();
                done = true;
                break;
            case "motion":
                Console.WriteLine($"[Host] velocity {player.cCon.velocity} m/s, {(player.IsGrounded(false) ? "grounded" : "in the air")}, " +
                    $"{(player.IsHanging() ? "hanging" : "not hanging")}, at {player.transform.position}");
                done = true;
                break;
            case "boom":
                var blast = new GameObject("Explosion").AddComponent<UT_Explosion>();
                blast.transform.position = new Vector3(F(a[0]), F(a[1]), F(a[2]));
                blast.Explode();
                UnityEngine.Object.Destroy(blast.gameObject);
                Console.WriteLine($"[Host] explosion at {blast.transform.position}");
                done = true;
                break;
            case "fxdata":
                // The game's own values: fogmult, lightoffset, worldbright (numbers), fog and fullbright (on/off).
                bool on = a[1] == "on";
                switch (a[0])
                {
                    case "fogmult": FXManager.fxData.fogMultiplier = F(a[1]); break;
                    case "lightoffset": FXManager.fxData.lightOffset = F(a[1]); break;
                    case "worldbright": FXManager.fxData.worldBright = F(a[1]); break;
                    case "fog": FXManager.showFog = on; break;
                    case "fullbright": FXManager.fullBright = on; break;
                    default: Console.WriteLine("[Host] fxdata: fogmult, lightoffset, worldbright, fog or fullbright"); break;
                }
                done = true;
                break;
            case "fx":
                var ic = CultureInfo.InvariantCulture;
                Console.WriteLine($"[Host] _FOG {Shader.GetGlobalVector("_FOG")} _FOGMULT {Shader.GetGlobalFloat("_FOGMULT").ToString("0.###", ic)} " +
                    $"_LIGHTOFFSET {Shader.GetGlobalFloat("_LIGHTOFFSET").ToString("0.###", ic)} _WORLDBRIGHT {Shader.GetGlobalFloat("_WORLDBRIGHT").ToString("0.###", ic)}");
                done = true;
                break;
        }
    }
}
