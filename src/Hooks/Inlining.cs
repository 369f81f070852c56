/*
 * Offers to disable JIT inlining of SpriteBatch.PushSprite through MonoMod.Core's platform object,
 * which is reached only by reflection. The static constructor reads PlatformTriple.Current if
 * MonoMod.Core loads; if loading throws, the object stays null and DisableInlining only sets the
 * flag. A setting can disable inlining at mod load. After each level loaded from the loader, an
 * overlay is queued if the runtime feature bits call for it.
 */
using System;
using System.Reflection;
using Celeste.Mod;
using Monocle;
using Celeste;
using Microsoft.Xna.Framework;
using Bitsbolts.Ui;

namespace Bitsbolts.Hooks;

internal class Inlining {
    internal static bool DisabledInlining;

    /// <summary>
    /// Typed as object because MonoMod.Core is only reached by reflection; null means the assembly
    /// failed to load.
    /// </summary>
    private static object PlatformTriple;

    static Inlining() {
        Assembly monoMod = null;
        try {
            monoMod = Assembly.Load("MonoMod.Core");
        } catch (Exception) { return; }
        PlatformTriple = monoMod.GetType("MonoMod.Core.Platforms.PlatformTriple").GetProperty("Current").GetValue(null);
    }

    [OnLoad]
    internal static void Load() {
        if (MainModule.Settings.DisableInlining)
            DisableInlining();
        On.Celeste.Level.LoadLevel += OnLevelLoadLevel;
    }

    [OnUnload]
    internal static void Unload() {
        On.Celeste.Level.LoadLevel -= OnLevelLoadLevel;
    }

    /// <summary>
    /// The card is offered once a level has been loaded from the loader.
    /// </summary>
    private static void OnLevelLoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level level, Player.IntroTypes playerIntro, bool isFromLoader) {
        orig(level, playerIntro, isFromLoader);
        if (isFromLoader)
            TryDisableInlining(level);
    }

    /// <summary>
    /// Does nothing once inlining is disabled or when the feature check says no; otherwise the
    /// overlay joins the scene at end of frame.
    /// </summary>
    internal static void TryDisableInlining(Scene overlayScene) {
        if (!DisabledInlining && NeedsDisablingInline()) {
            overlayScene.OnEndOfFrame += () => overlayScene.Add(new DisableInliningOverlay());
        }
    }

    internal static void DisableInlining() {
        if (PlatformTriple != null) {
            Logger.Log(LogLevel.Info, "Bitsbolts.Hooks.Inlining", "Disabling inlining on Microsoft.Xna.Framework.Graphics.PushSprite.");
            ReflectExt.InvokeMethod(PlatformTriple, "TryDisableInlining", new object[] { typeof(Microsoft.Xna.Framework.Graphics.SpriteBatch).GetMethod("PushSprite", BindingFlags.NonPublic | BindingFlags.Instance) });
        }
        // Set even when PlatformTriple is null, so later TryDisableInlining calls do nothing.
        DisabledInlining = true;
    }

    private static bool NeedsDisablingInline() {
        if (DisabledInlining || PlatformTriple == null)
            return false;
        // Reads SupportedFeatures.Runtime as an int bit mask and needs bit 4 set and bit 5 clear:
        // 16 (0b010000) gives true, 48 (0b110000) gives false.
        var features = (int)ReflectExt.GetPropertyValue(ReflectExt.GetPropertyValue(PlatformTriple, "SupportedFeatures"), "Runtime");
        return (features & (1 << 4)) != 0 && ((features >> 5) & 1) == 0;
    }
}
