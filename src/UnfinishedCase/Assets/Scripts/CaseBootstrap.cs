/*
 * After the first scene loads, Unity runs StartGame, which makes sure some camera exists and then
 * creates one persistent root object holding CaseGame. Both steps skip creation when a matching
 * object is already present.
 */
using UnityEngine;

public static class CaseBootstrap
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void StartGame()
    {
        EnsureRenderCamera();

        // The camera check runs before this early return, so a camera is ensured even when a
        // CaseGame already exists.
        if (Object.FindAnyObjectByType<CaseGame>() != null)
            return;

        GameObject root = new GameObject("UnfinishedCase_GameRoot");
        Object.DontDestroyOnLoad(root);
        root.AddComponent<CaseGame>();
    }

    static void EnsureRenderCamera()
    {
        if (Object.FindAnyObjectByType<Camera>() != null)
            return;

        GameObject cameraObject = new GameObject("Main Camera");
        cameraObject.tag = "MainCamera";
        Object.DontDestroyOnLoad(cameraObject);

        Camera cam = cameraObject.AddComponent<Camera>();
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = Color.black;
        // A culling mask of 0 draws no layers, so this camera only clears the screen to black.
        // Depth -100 makes it render before other cameras.
        cam.cullingMask = 0;
        cam.depth = -100f;
        cam.orthographic = true;
        cam.orthographicSize = 5f;
        cam.allowHDR = false;
        cam.allowMSAA = false;

        cameraObject.AddComponent<AudioListener>();
    }
}
