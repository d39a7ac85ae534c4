// Stand-in for the game's own classes, which the plugin looks up by name: only those members.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character
{
    public static Character localCharacter;
    public CharacterData data;

    /// <summary>The body's centre.</summary>
    public Vector3 Center { get; set; }
}

public class CharacterData
{
    public bool fullyPassedOut;
    public bool passedOut;
    public Vector3 lookDirection;

    public float currentRagdollControll { get; set; }
}

public class MainCameraMovement : MonoBehaviour
{
    public bool isSpectating;

    /// <summary>First person: at the local character's head, looking along its look direction.
    /// The engine calls this from outside, so it is never inlined.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        Character c = Character.localCharacter;
        if (c == null) return;
        transform.position = c.Center + Vector3.up * 0.6f;
        transform.rotation = Quaternion.LookRotation(c.data.lookDirection, Vector3.up);
    }
}
