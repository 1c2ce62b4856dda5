/*
 * Loads the dig sound once from an embedded resource and plays it at world positions. Preload
 * writes the bytes to a temp file and starts a coroutine on the host that reads them back through
 * UnityWebRequest as an Ogg Vorbis clip. Until that succeeds, or if any step fails, PlayAt returns
 * without sound. _loading stops a second load from starting while one is running, and once _clip
 * is set, later Preload calls do nothing.
 */
using System;
using System.Collections;
using System.IO;
using BuriedTreasures.Api;
using UnityEngine;
using UnityEngine.Networking;

namespace BuriedTreasures.Digging
{
    /// <summary>
    /// The sound of a successful dig, played at the surface that was struck.
    /// </summary>
    /// <remarks>
    /// The clip is embedded in the assembly, written to a temp file and loaded back through
    /// <c>DownloadHandlerAudioClip</c> once.
    /// </remarks>
    internal static class DigSound
    {
        private const string SoundResource = "BuriedTreasures.Art.shovel_dirt.ogg";

        private static AudioClip _clip;
        private static bool _loading;
        /// <summary>
        /// Makes the not-ready debug message appear only the first time; it is never reset.
        /// </summary>
        private static bool _warnedNoClip;

        private static bool Enabled => Settings.Digging.PlaySound.Value;

        /// <summary>
        /// Starts loading the clip; call once when the mod comes up.
        /// </summary>
        public static void Preload(MonoBehaviour host)
        {
            if (host == null || _loading || _clip != null)
                return;

            byte[] data = EmbeddedResources.ReadBytes(SoundResource);
            if (data == null)
            {
                Plugin.Log.LogWarning($"[DigSound] Embedded sound '{SoundResource}' is missing; digs will be silent.");
                return;
            }

            string path;
            try
            {
                // A fixed file name, written over on each preload.
                path = Path.Combine(Path.GetTempPath(), "BuriedTreasures_shovel_dirt.ogg");
                File.WriteAllBytes(path, data);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[DigSound] Couldn't stage the dig sound to a temp file: {e.Message}");
                return;
            }

            // Set before the coroutine starts, so a Preload call made while loading returns early.
            _loading = true;
            host.StartCoroutine(LoadRoutine(path));
        }

        public static void PlayAt(Vector3 position)
        {
            if (!Enabled)
                return;
            if (_clip == null)
            {
                if (!_warnedNoClip)
                {
                    Plugin.Log.LogDebug("[DigSound] Dig sound not ready yet (still loading or unavailable).");
                    _warnedNoClip = true;
                }
                return;
            }

            // Volume is clamped into 0 to 1; a setting of 1.4 plays at 1.
            AudioSource.PlayClipAtPoint(_clip, position, Mathf.Clamp01(Settings.Digging.SoundVolume.Value));
        }

        private static IEnumerator LoadRoutine(string fullPath)
        {
            // UnityWebRequest needs a URI, so the temp path becomes an absolute file URI.
            string uri = new Uri(fullPath).AbsoluteUri;
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.OGGVORBIS))
            {
                // Asks for the whole clip to be decoded rather than streamed, which the loadState
                // check below relies on.
                if (request.downloadHandler is DownloadHandlerAudioClip handler)
                    handler.streamAudio = false;

                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning("[DigSound] Failed to load the dig sound: " + request.error
                                          + ". Digs will be silent.");
                    _loading = false;
                    yield break;
                }

                AudioClip clip = null;
                try
                {
                    clip = DownloadHandlerAudioClip.GetContent(request);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[DigSound] Decoding the dig sound failed: {e.Message}. Digs will be silent.");
                }

                // A clip that exists but hasn't reached the Loaded state is treated as a failure.
                if (clip != null && clip.loadState == AudioDataLoadState.Loaded)
                {
                    clip.name = "BuriedTreasures_ShovelDirt";
                    _clip = clip;
                    Plugin.Log.LogDebug($"[DigSound] Loaded the dig sound ({clip.length:F2}s).");
                }
                else
                {
                    Plugin.Log.LogWarning("[DigSound] The dig sound decoded to nothing; digs will be silent.");
                }
            }

            // Reached after a successful load or a decode failure; the request-failure path clears
            // the flag itself because it leaves with yield break.
            _loading = false;
        }
    }
}
