/*
 * Declares what each mini-game presentation must implement. It applies the shared world state and
 * MiniGameView for the local player id, reports the local position, handles pointer and other
 * input, and draws the HUD at the given screen size.
 */
using Obvera.Dedicated;
using UnityEngine;

namespace Obvera
{
    /// <summary>
    /// Вариативное поведение локального хоста: общий мир доставляет состояние и
    /// жесты, а конкретная реализация владеет своим видом и правилами отображения.
    /// </summary>
    public abstract class MiniGamePresentation : MonoBehaviour
    {
        public abstract void Apply(OnlineWorld world, MiniGameView view, string localId);
        public abstract bool LocalPosition(out Vector3 position);
        public abstract bool HandlePointer(OnlineWorld world, Vector2 screen);
        public abstract void HandleInput(OnlineWorld world);
        public abstract void DrawHud(OnlineWorld world, float width, float height);
    }
}
