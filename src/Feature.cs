/*
 * Base for switchable features, each with its own Harmony instance named from its id, which
 * Refresh moves between active and inactive to match the configuration. Start first forces the
 * type initializers of the required classes and of the nested classes, then applies the patch
 * classes and calls OnEnable before marking the feature active. Any exception in Start removes
 * every patch this instance applied and marks the feature broken, after which Refresh does
 * nothing. Stop clears Active first, then runs OnDisable, and removes the patches even if
 * OnDisable throws.
 */
namespace HostEssentials;

using System;
using System.Runtime.CompilerServices;
using HarmonyLib;

internal abstract class Feature
{
    private readonly Harmony harmony;
    /// <summary>
    /// Set once a start fails and never cleared in this class, so the feature stays off.
    /// </summary>
    private bool broken;

    protected Feature(string id) => harmony = new Harmony($"HostEssentials.{id}");

    internal bool Active { get; private set; }

    // Classes that must be initialized before the first patch runs.
    protected virtual Type[] Requires => Type.EmptyTypes;

    // Whether the configuration wants the feature.
    protected abstract bool Wanted { get; }

    // Patch classes applied while the state is active.
    protected abstract Type[] Patches { get; }

    // Sets the state to what the configuration wants.
    internal void Refresh()
    {
        if (this.broken)
            return;

        var wanted = this.Wanted;
        // A feature that is already active and still wanted gets Reconfigure on every refresh, so
        // Reconfigure has to tolerate repeated calls.
        if (wanted && !this.Active)
            this.Start();
        else if (!wanted && this.Active)
            this.Stop();
        else if (this.Active)
            this.Reconfigure();
    }

    internal virtual void Tick()
    {
    }

    internal virtual void Gui()
    {
    }

    internal virtual void OnEvent(ExitGames.Client.Photon.EventData photonEvent)
    {
    }

    // Runs once when the state becomes active.
    protected virtual void OnEnable()
    {
    }

    // Runs when the state becomes inactive, before the patches are removed.
    protected virtual void OnDisable()
    {
    }

    protected virtual void Reconfigure()
    {
    }

    private void Start()
    {
        try
        {
            // A type initializer that throws keeps the first exception. Make sure it does not throw
            // in the middle of a patch, which would leave the game half patched.
            foreach (var required in this.Requires)
                RuntimeHelpers.RunClassConstructor(required.TypeHandle);

            // So do the type initializers of the patch classes themselves.
            foreach (var nested in this.GetType().GetNestedTypes(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                // Open generic types cannot be initialized without type arguments, so they are
                // skipped.
                if (!nested.ContainsGenericParameters)
                    RuntimeHelpers.RunClassConstructor(nested.TypeHandle);
            }

            foreach (var patch in this.Patches)
                this.harmony.CreateClassProcessor(patch).Patch();

            this.OnEnable();
            // Set only after OnEnable returns, so an OnEnable that throws leaves Active false and
            // falls into the catch.
            this.Active = true;
        }
        catch (Exception exception)
        {
            this.broken = true;
            this.harmony.UnpatchSelf();
            Plugin.LogUnsupported(this.GetType().Name, exception);
        }
    }

    private void Stop()
    {
        // Cleared before OnDisable runs, so the feature counts as inactive even if OnDisable
        // throws.
        this.Active = false;
        try
        {
            this.OnDisable();
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError(exception);
        }
        finally
        {
            this.harmony.UnpatchSelf();
        }
    }
}
