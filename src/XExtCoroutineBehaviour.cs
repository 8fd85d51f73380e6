using UnityEngine;

/// <summary>
/// The component that runs XExtCoroutineHelper's coroutines; the engine adds only types derived
/// from MonoBehaviour, not MonoBehaviour itself.
/// </summary>
public class XExtCoroutineBehaviour : MonoBehaviour
{
}
