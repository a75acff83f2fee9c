/*
 * Runs one-shot callbacks after rendering and frees unused assets on a timer. Callbacks added with
 * AddPostCamRenderCallback run after the next camera render. Callbacks added with
 * AddPostMeshCallbacks wait until InvokeMeshPostRender is called. Start loops for as long as the
 * component lives and requests a new unload every 15 seconds, unless the previous one is still
 * running.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class PostRenderController : MonoBehaviour {
    Queue<System.Action> meshPostRenders = new Queue<System.Action>();
    Queue<System.Action> cameraPostRenders = new Queue<System.Action>();

    WaitForSeconds cleanupDelay = new WaitForSeconds(15);

    AsyncOperation currentOperation;

    IEnumerator Start() {
        while(true) {
            if (currentOperation == null || currentOperation.isDone) {
                currentOperation = Utils.UnloadUnusedAssets();
            }
            yield return cleanupDelay;
        }
    }

	void Awake () {
        // Invoke the cameraPostRenders callbacks
        Camera.onPostRender += (Camera cam) => {
            InvokeCallback(cameraPostRenders);
        };
    }

    public void InvokeMeshPostRender() {
        InvokeCallback(meshPostRenders);
    }

    /// <summary>
    /// Dequeues until the queue is empty, so each callback runs once. A callback queued during the
    /// drain also runs in the same pass.
    /// </summary>
    static void InvokeCallback(Queue<System.Action> callbacks) {
        while (callbacks.Count > 0) {
            System.Action next = callbacks.Dequeue();
            next();
        }
    }

    public void AddPostCamRenderCallback(System.Action action) {
        cameraPostRenders.Enqueue(action);
    }

    public void AddPostMeshCallbacks(System.Action action) {
        meshPostRenders.Enqueue(action);
    }

    void ShowUnityObjects() {
        var materials = FindObjectsOfType<Material>();
        var meshes = FindObjectsOfType<Mesh>();
        RuntimeValues.StartGroup("Unity");
        RuntimeValues.Watch("Material", materials.Length);
        RuntimeValues.Watch("Meshes", meshes.Length);
        RuntimeValues.EndGroup();

    }  
}
