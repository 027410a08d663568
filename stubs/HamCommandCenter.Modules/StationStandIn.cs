// Stand-in for the station program: builds a station context from the stand-in services, as the
// example host and the tests need it.
namespace HamCommandCenter.Modules;

public sealed class StationStandIn : IDisposable
{
    public StationStandIn(string call, string grid, string dataRoot, long freqHz = 14_074_000)
    {
        Directory.CreateDirectory(dataRoot);
        var geo = new Geo();
        Rig = new MemoryRig(freqHz);
        Bus = new WavAudioBus(dataRoot);
        Ptt = new PttArbiter();
        Context = new StationContext
        {
            Store = new JsonModuleStore(Path.Combine(dataRoot, "store.json")),
            Book = Book = new AdifLogBook(Path.Combine(dataRoot, "log.adi"), geo),
            Info = new StationInfo(call.Trim().ToUpperInvariant(), grid.Trim().ToUpperInvariant(), dataRoot),
            Radio = new RadioContext
            {
                Cat = Rig, Bands = new BandPlan(), TxDrive = Drive, Audio = Bus, Ptt = Ptt,
                Af = Af = new AfFeed(Bus), Clock = new SystemClock()
            },
            Map = Map, Geo = geo, Spots = Spots
        };
    }

    public StationContext Context { get; }
    public MemoryRig Rig { get; }
    public WavAudioBus Bus { get; }
    public PttArbiter Ptt { get; }
    public TxDrive Drive { get; } = new();
    public AfFeed Af { get; }
    public AdifLogBook Book { get; }
    public MapView Map { get; } = new();
    public SpotList Spots { get; } = new();

    public void Dispose()
    {
        Bus.Dispose();
        Ptt.Dispose();
    }
}
