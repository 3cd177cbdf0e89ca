using UnityEngine;

namespace SodRelaciones;

/// <summary>
/// Procesamiento periódico de las denuncias pendientes
/// Periodic processing of pending reports.
/// </summary>
public class ReportTicker : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop needs this pointer constructor for a MonoBehaviour it injects.
    /// </summary>
    public ReportTicker(System.IntPtr ptr) : base(ptr) { }

    private float _timer;
    private float _panelTimer;

    private void Update()
    {
        // Runs every frame, before the throttled work.
        FinesHud.Animate();
        DebugMenu.Update();
        // F9 (con depuración activada): 5000 de dinero para pruebas
        // With debug enabled: grants 5000 money for testing.
        if (Plugin.DebugKeys.Value && Input.GetKeyDown(KeyCode.F9) && SessionData.Instance != null && SessionData.Instance.startedGame && GameplayController.Instance != null)
        {
            GameplayController.Instance.AddMoney(5000, true, "Debug");
            Plugin.Debug("Pruebas: +5000 de dinero");
        }
        // Panel de información: el refresco se limita a 5 veces por segundo (no todos los frames)
        // Info panel: refresh is capped at 5 times per second (not every frame).
        _panelTimer += Time.unscaledDeltaTime;
        if (_panelTimer >= 0.2f)
        {
            // Reset to 0, not reduced by 0.2, so any leftover time is dropped.
            _panelTimer = 0f;
            try { DebugPanel.Refresh(); }
            catch (System.Exception e) { Plugin.Logger.LogError("Error en el panel de depuración: " + e); }
        }
        if (Input.GetKeyDown(KeyCode.F8) && SessionData.Instance != null && SessionData.Instance.startedGame)
            Aliases.ShowDocuments();
        _timer += Time.unscaledDeltaTime;
        // The timed ticks run about once per real second.
        if (_timer < 1f) return;
        _timer = 0f;
        // One try covers every tick, so an exception skips the remaining ticks for that second.
        try
        {
            Reports.Tick();
            Police.Tick();
            IdentityDialog.Tick();
            Gossip.Tick();
            Mails.Tick();
            FinesHud.Refresh();
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError("Error procesando denuncias: " + e);
        }
    }
}
