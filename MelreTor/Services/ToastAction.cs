namespace MelreTor.Services
{
    /// <summary>
    /// Parameterless toast callback; context must be captured when created.
    /// </summary>
    public delegate void ToastAction();
    /// <summary>
    /// Values are explicit from zero; reordering members keeps stored or compared numbers stable.
    /// </summary>
    public enum ToastType
    {
        /// <summary>
        /// Информация
        /// </summary>
        Info = 0,
        /// <summary>
        /// Успех
        /// </summary>
        Success = 1,
        /// <summary>
        /// Предупреждение
        /// </summary>
        Warning = 2,
        /// <summary>
        /// Ошибка
        /// </summary>
        Error = 3
    }
}
