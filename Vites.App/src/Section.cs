namespace Vites.App;

/// <summary>Pencerenin dört bölümü; sol şeritteki sırayla.</summary>
public enum Section
{
    Panel,
    Processes,
    Startup,
    Cleanup,
}
