/*
 * Loads character skins from Resources by id, with an empty id meaning "citizen", and caches them.
 * The local player's skin is applied to audio, and cached HUD models are dropped.
 */
using System;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace Obvera
{
    public partial class OnlineWorld
    {
        CharacterSkin Skin(string id)
        {
            id = string.IsNullOrEmpty(id) ? "citizen" : id;
            // A null load result is cached too, so a missing skin is not loaded again.
            if (!skins.TryGetValue(id, out var skin)) { skin = Resources.Load<CharacterSkin>("Skins/" + id); skins[id] = skin; }
            return skin;
        }

        void ApplyLocalSkin(string id)
        {
            id = string.IsNullOrEmpty(id) ? "citizen" : id;
            // An unchanged skin skips the audio update and the model reset.
            if (id == localSkin) return;
            localSkin = id;
            worldAudio.SetSkin(Skin(id));
            hudModels?.Dispose();
            hudModels = null;
        }

    }
}
