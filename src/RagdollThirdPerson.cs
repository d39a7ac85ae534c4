/*
 * Moves the game's main camera behind and above the local character while that character is limp,
 * then eases it back to first person once the character recovers. Awake binds the settings and
 * looks up game fields and methods by name through reflection. A Harmony postfix on the camera's
 * LateUpdate reads those handles each frame and overrides the pose the game just set. The two
 * sides share static state on Plugin: Blend, Recovering and the last third-person pose. Patches
 * are removed in OnDestroy.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RagdollThirdPerson
{
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enable;
        internal static ConfigEntry<float> Distance;
        internal static ConfigEntry<float> Height;
        internal static ConfigEntry<float> ControlThreshold;
        internal static ConfigEntry<float> RecoverSeconds;

        /// <summary>
        /// Handles resolved once in Awake; any of them may be null if its type or member was not
        /// found, so the postfix checks each one before use. LocalCharacter is read as a static
        /// field, with a null target.
        /// </summary>
        internal static FieldInfo LocalCharacter;
        internal static FieldInfo CharacterData;
        internal static FieldInfo FullyPassedOut;
        internal static FieldInfo PassedOut;
        internal static FieldInfo LookDirection;
        internal static FieldInfo IsSpectating;
        internal static MethodInfo GetRagdollControl;
        internal static MethodInfo GetCenter;

        /// <summary>
        /// Set on every ragdolled frame and cleared only when Blend falls to 0.001 or below;
        /// together with Blend it keeps the postfix working after the character stands up.
        /// </summary>
        internal static bool Recovering;
        /// <summary>
        /// Kept in 0..1 by MoveTowards: 0 is the game's first-person pose and 1 is the full
        /// third-person pose.
        /// </summary>
        internal static float Blend;
        /// <summary>
        /// Saved after blending on each ragdolled frame. Recovery interpolates from this fixed
        /// pose, not from a freshly computed third-person point.
        /// </summary>
        internal static Vector3 LastThirdPersonPos;
        internal static Quaternion LastThirdPersonRot;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            Enable = Config.Bind("General", "Enable", true, "Third person while ragdolled.");
            Distance = Config.Bind("Camera", "Distance", 4.0f, "Distance behind the body.");
            Height = Config.Bind("Camera", "Height", 1.4f, "Height above the body.");
            ControlThreshold = Config.Bind("Camera", "ControlThreshold", 0.4f, "Ragdoll control below this enables third person.");
            RecoverSeconds = Config.Bind("Camera", "RecoverSeconds", 0.55f, "How long the camera takes to fly into first person when you get up.");

            try
            {
                // TypeByName returns null for a missing type, so a missing type leaves its handles
                // null instead of throwing.
                Type charType = AccessTools.TypeByName("Character");
                Type dataType = AccessTools.TypeByName("CharacterData");
                Type camType = AccessTools.TypeByName("MainCameraMovement");

                if (charType != null)
                {
                    LocalCharacter = AccessTools.Field(charType, "localCharacter");
                    CharacterData = AccessTools.Field(charType, "data");
                    GetCenter = AccessTools.Method(charType, "get_Center");
                }
                if (dataType != null)
                {
                    FullyPassedOut = AccessTools.Field(dataType, "fullyPassedOut");
                    PassedOut = AccessTools.Field(dataType, "passedOut");
                    LookDirection = AccessTools.Field(dataType, "lookDirection");
                    // Reads the property through its getter name, so the spelling must match the
                    // game's property exactly.
                    GetRagdollControl = AccessTools.Method(dataType, "get_currentRagdollControll");
                }
                if (camType != null)
                {
                    IsSpectating = AccessTools.Field(camType, "isSpectating");
                }

                _harmony = new Harmony(PluginInfo.PLUGIN_GUID);
                // PatchAll applies every [HarmonyPatch] class in this assembly. It is inside the
                // try, so a patch failure is logged instead of escaping Awake.
                _harmony.PatchAll(typeof(Plugin).Assembly);
                Log.LogInfo("RagdollThirdPerson v" + PluginInfo.PLUGIN_VERSION + " loaded.");
            }
            catch (Exception e)
            {
                Log.LogError("Failed to load: " + e);
            }
        }

        private void OnDestroy()
        {
            // _harmony stays null if Awake threw before creating it.
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }

    [HarmonyPatch]
    public static class MainCameraMovement_LateUpdate_Patch
    {
        /// <summary>
        /// Harmony calls this to find the method to patch; it returns null when the camera type is
        /// absent.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            Type t = AccessTools.TypeByName("MainCameraMovement");
            return t == null ? null : AccessTools.Method(t, "LateUpdate");
        }

        /// <summary>
        /// Runs after the game's LateUpdate, so the transform already holds the first-person pose;
        /// anything written here replaces it for this frame.
        /// </summary>
        private static void Postfix(object __instance)
        {
            if (Plugin.Enable == null || !Plugin.Enable.Value) return;
            if (Plugin.LocalCharacter == null) return;

            // Bail out entirely unless we're ragdolled or in a recovery, so normal play is untouched.
            if (!Plugin.Recovering && Plugin.Blend <= 0f)
            {
                // Cheap entry check used when no blend is active: only ragdoll control is tested
                // here, so passedOut alone does not start third person from idle.
                object preCharObj = Plugin.LocalCharacter.GetValue(null);
                if (preCharObj == null) return;
                object preData = Plugin.CharacterData == null ? null : Plugin.CharacterData.GetValue(preCharObj);
                if (preData == null) return;

                bool preRagdolled = false;
                if (Plugin.GetRagdollControl != null)
                {
                    object ctrlObj = Plugin.GetRagdollControl.Invoke(preData, null);
                    if (ctrlObj is float control && control < Plugin.ControlThreshold.Value) preRagdolled = true;
                }
                if (!preRagdolled) return;
            }

            try
            {
                if (Plugin.IsSpectating != null)
                {
                    object spec = Plugin.IsSpectating.GetValue(__instance);
                    // Spectating exits without touching Blend or Recovering, so a recovery that
                    // was under way continues once spectating ends.
                    if (spec is true) return;
                }

                object charObj = Plugin.LocalCharacter.GetValue(null);
                if (charObj == null) return;
                object data = Plugin.CharacterData == null ? null : Plugin.CharacterData.GetValue(charObj);
                if (data == null) return;

                if (Plugin.FullyPassedOut != null)
                {
                    object full = Plugin.FullyPassedOut.GetValue(data);
                    // Returns without changing the blend state, the same way as the spectating
                    // check.
                    if (full is true) return;
                }

                bool ragdolled = false;
                if (Plugin.GetRagdollControl != null)
                {
                    object ctrlObj = Plugin.GetRagdollControl.Invoke(data, null);
                    if (ctrlObj is float control && control < Plugin.ControlThreshold.Value) ragdolled = true;
                }
                // passedOut is a fallback, checked only when ragdoll control did not already
                // decide.
                if (!ragdolled && Plugin.PassedOut != null)
                {
                    object passedObj = Plugin.PassedOut.GetValue(data);
                    if (passedObj is true) ragdolled = true;
                }

                Transform camTransform = ((Component)__instance).transform;
                Vector3 originalPos = camTransform.position;
                Quaternion originalRot = camTransform.rotation;

                // If the Center getter is missing, the body point falls back to the camera's own
                // position.
                Vector3 bodyPos = originalPos;
                if (Plugin.GetCenter != null)
                {
                    bodyPos = (Vector3)Plugin.GetCenter.Invoke(charObj, null);
                }

                Vector3 facing = camTransform.forward;
                if (Plugin.LookDirection != null)
                {
                    object ld = Plugin.LookDirection.GetValue(data);
                    if (ld is Vector3 v)
                    {
                        // The length check avoids normalizing a near-zero vector; in that case the
                        // camera's forward is used.
                        if (v.sqrMagnitude > 0.0001f) facing = v.normalized;
                    }
                }

                // Example: body (0,1,0), facing (0,0,1), Distance 4, Height 1.4 gives thirdPos
                // (0,2.4,-4).
                Vector3 thirdPos = bodyPos
                    - facing * Plugin.Distance.Value
                    + Vector3.up * Plugin.Height.Value;

                Vector3 look = (bodyPos - thirdPos);
                // In that example the look vector is (0,-1.4,4), aimed slightly down at the body.
                Quaternion thirdRot = Quaternion.LookRotation(look.normalized, Vector3.up);

                // Frame-rate independent blend toward the desired state.
                float dt = Time.unscaledDeltaTime;
                if (dt < 0f) dt = 0f;
                // The 0.05 cap limits a frame hitch to a Blend step of about 0.28 (0.05/0.18).
                if (dt > 0.05f) dt = 0.05f;

                if (ragdolled)
                {
                    Plugin.Recovering = true;
                    // A full 0 to 1 blend takes 0.18 s. At 60 fps, dt is about 0.0167 and each
                    // step is about 0.093, so it takes roughly 11 frames.
                    Plugin.Blend = Mathf.MoveTowards(Plugin.Blend, 1f, dt / 0.18f);
                    float w = Smooth(Plugin.Blend);
                    camTransform.position = Vector3.Lerp(originalPos, thirdPos, w);
                    camTransform.rotation = Quaternion.Slerp(originalRot, thirdRot, w);
                    Plugin.LastThirdPersonPos = camTransform.position;
                    Plugin.LastThirdPersonRot = camTransform.rotation;
                    return;
                }

                // Stops here when the character is not ragdolled and no blend is in progress.
                if (!Plugin.Recovering && Plugin.Blend <= 0f) return;

                // Standing up: sweep back to first person instead of snapping.
                float recover = Plugin.RecoverSeconds.Value;
                // The 0.05 floor keeps the divisor below positive, so a zero or negative setting
                // cannot divide by zero or reverse the step.
                if (recover < 0.05f) recover = 0.05f;
                // With 0.55 s at 60 fps, each step is about 0.03, so a full Blend of 1 returns to
                // 0 in about 33 frames.
                Plugin.Blend = Mathf.MoveTowards(Plugin.Blend, 0f, dt / recover);
                if (Plugin.Blend <= 0.001f)
                {
                    Plugin.Blend = 0f;
                    Plugin.Recovering = false;
                    return;
                }
                // At the start of recovery w2 is near 0, which holds the saved third-person pose;
                // it rises to 1, which is the live first-person pose.
                float w2 = Smooth(1f - Plugin.Blend);
                camTransform.position = Vector3.Lerp(Plugin.LastThirdPersonPos, originalPos, w2);
                camTransform.rotation = Quaternion.Slerp(Plugin.LastThirdPersonRot, originalRot, w2);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Smoothstep, 3x² − 2x³ on a clamped x, has zero slope at both ends. For example
        /// Smooth(0.25) = 0.15625 and Smooth(0.5) = 0.5.
        /// </summary>
        private static float Smooth(float x)
        {
            if (x < 0f) x = 0f;
            if (x > 1f) x = 1f;
            return x * x * (3f - 2f * x);
        }
    }

    public static class PluginInfo
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony instance id that UnpatchSelf
        /// removes by.
        /// </summary>
        public const string PLUGIN_GUID = "com.ragdollthirdperson.camera";
        public const string PLUGIN_NAME = "RagdollThirdPerson";
        public const string PLUGIN_VERSION = "1.2.0";
    }
}
