using UnityEngine;
namespace Obvera {
    public partial class OnlineWorld : MonoBehaviour
    {
    }
}
