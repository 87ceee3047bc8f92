namespace Vites.App.Stores;

/// <summary>Süreç listesinin sıralama sütunu; başlık düğmelerinin Tag değerleri bu adlardır.</summary>
public enum ProcessSort
{
    Name,
    Cpu,
    Memory,
    Threads,
    Pid,
}
