/*
 * A Unity component that runs, in the order of Features.All, each active feature's per-frame work,
 * GUI drawing and Photon event handling. Nothing runs until RunManager exists. The first Update
 * after that subscribes to Photon events once, and OnDestroy unsubscribes. Each call is wrapped,
 * so an exception in one feature is logged once for that feature and the other features still run.
 */
namespace HostEssentials;

using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

// Drives the active features.
internal sealed class Runner : MonoBehaviour
{
    // Features whose fault is already logged.
    private static readonly HashSet<Feature> reported = new HashSet<Feature>();
    private bool subscribed;

    /// <summary>
    /// Turns off Unity's automatic layout pass for OnGUI, so the Gui methods of features cannot use
    /// GUILayout.
    /// </summary>
    private void Awake() => useGUILayout = false;

    private void Update()
    {
        if (!RunManager.instance)
            return;

        if (!this.subscribed)
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            this.subscribed = true;
        }

        foreach (var feature in Features.All)
        {
            if (feature.Active)
            {
                try
                {
                    feature.Tick();
                }
                catch (Exception exception)
                {
                    Report(feature, exception);
                }
            }
        }
    }

    private void OnGUI()
    {
        if (!RunManager.instance)
            return;

        foreach (var feature in Features.All)
        {
            if (feature.Active)
            {
                try
                {
                    feature.Gui();
                }
                catch (Exception exception)
                {
                    Report(feature, exception);
                }
            }
        }
    }

    private void OnDestroy()
    {
        if (this.subscribed)
            PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
    }

    private static void OnEvent(EventData photonEvent)
    {
        foreach (var feature in Features.All)
        {
            if (feature.Active)
            {
                try
                {
                    feature.OnEvent(photonEvent);
                }
                catch (Exception exception)
                {
                    Report(feature, exception);
                }
            }
        }
    }

    // A fault in a feature must not stop the game.
    private static void Report(Feature feature, Exception exception)
    {
        // HashSet.Add returns false for a feature already present, and the set is never cleared,
        // so later faults from the same feature are dropped without logging.
        if (reported.Add(feature))
            Plugin.Log.LogError(exception);
    }
}
