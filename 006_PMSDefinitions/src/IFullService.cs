namespace PMSDefinitions
{
    /// <summary>
    /// Полный сервис модуля.
    /// </summary>
    public interface IFullService
    {
    }
}
