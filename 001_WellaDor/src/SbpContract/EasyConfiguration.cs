namespace SbpContract
{
    /// <summary>
    /// Конфигурация, передаваемая плагину СБП при старте.
    /// </summary>
    public class EasyConfiguration
    {
    }
}
