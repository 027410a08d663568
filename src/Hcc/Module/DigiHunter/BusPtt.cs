using HamCommandCenter.Core;
using HamCommandCenter.Modules;

namespace Hcc.Module.DigiHunter;

/// <summary>IFt8Ptt sobre el árbitro de PTT compartido (con lease).
/// El ciclo llama Set(true/false) desde su hilo: el envío al árbitro (puede bloquear si
/// la radio no confirma) corre FUERA de ese hilo, con coalescencia de ON→OFF rápidos.</summary>
public sealed class BusPtt : IFt8Ptt
{
    /// <summary>Duración del lease pedido al árbitro en cada KeyAsync.</summary>
    public static readonly TimeSpan Lease = TimeSpan.FromSeconds(30);
    private readonly IPttArbiter _ptt;
    private readonly string _owner;
    private readonly Action<string> _failed;
    private readonly Action<string>? _detail;
    private readonly string _faultText;
    private readonly object _gate = new();
    private bool _want;
    private int _busy;

    public BusPtt(IPttArbiter ptt, string owner, Action<string> failed, Action<string>? detail = null,
        string faultText = "PTT: RADIO did not answer")
    { _ptt = ptt; _owner = owner; _failed = failed; _detail = detail; _faultText = faultText; }

    public void Set(bool transmit)
    {
        lock (_gate) _want = transmit;                   // último deseo gana; el hilo no espera
        // Only one worker runs at a time. A Set arriving while it is busy only updates _want, and
        // the running worker picks that up.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            bool want = transmit;
            try
            {
                while (true)
                {
                    lock (_gate) want = _want;
                    // This blocks a pool thread, not the caller's thread, until the arbiter
                    // answers. Each key request asks for a 30 s lease.
                    string error = want ? _ptt.KeyAsync(_owner, Lease).GetAwaiter().GetResult()
                                        : _ptt.ReleaseAsync(_owner).GetAwaiter().GetResult();
                    if (error.Length > 0) Report((want ? "PTT ON: " : "PTT OFF: ") + error);
                    // The worker stops only if the wish did not change during the call. Otherwise
                    // it loops and sends the newer state.
                    lock (_gate) if (_want == want) { Interlocked.Exchange(ref _busy, 0); return; }
                }
            }
            catch (Exception ex)
            {
                // Liberar _busy para que el siguiente Set vuelva a enviar al árbitro.
                Interlocked.Exchange(ref _busy, 0);
                // Exceptions from the callbacks are swallowed so they never escape the pool
                // thread.
                try { _detail?.Invoke(ex.GetType().Name + " " + ex.Message); } catch { }
                Report(_faultText);
                // A newer wish that arrived during the failed call is sent by a fresh worker.
                bool latest;
                lock (_gate) latest = _want;
                if (latest != want) Set(latest);
            }
        });
    }

    /// <summary>
    /// A throwing failure callback is ignored for the same reason.
    /// </summary>
    private void Report(string error) { try { _failed(error); } catch { } }
}
