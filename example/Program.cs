// The start: does the host's part (BepInEx's and the game's) and no more.
// Reads one frame per line: dt control passedOut fullyPassedOut spectating lookX lookY lookZ.
// Prints the camera's position and forward vector after each frame.
using System;
using System.Globalization;
using System.Reflection;
using RagdollThirdPerson;
using UnityEngine;

var flags = BindingFlags.Instance | BindingFlags.NonPublic;
var plugin = new Plugin();
typeof(Plugin).GetMethod("Awake", flags).Invoke(plugin, null);

var data = new CharacterData();
Character.localCharacter = new Character { data = data, Center = new Vector3(0f, 1f, 0f) };
var camera = new MainCameraMovement();

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (f.Length < 8) continue;
    float Num(int i) => float.Parse(f[i], CultureInfo.InvariantCulture);
    Time.unscaledDeltaTime = Num(0);
    data.currentRagdollControll = Num(1);
    data.passedOut = f[2] == "1";
    data.fullyPassedOut = f[3] == "1";
    camera.isSpectating = f[4] == "1";
    data.lookDirection = new Vector3(Num(5), Num(6), Num(7));
    camera.LateUpdate();
    Vector3 p = camera.transform.position, d = camera.transform.forward;
    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:F3} {1:F3} {2:F3}  {3:F3} {4:F3} {5:F3}", p.x, p.y, p.z, d.x, d.y, d.z));
}

typeof(Plugin).GetMethod("OnDestroy", flags).Invoke(plugin, null);
