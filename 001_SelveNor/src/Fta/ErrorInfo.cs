using System;

namespace SelveNor.Fta
{
    /// <summary>
    /// Описание возникшей ошибки при отправке сообщения пользователя,
    /// или непонимания службы что было пользователю передано.
    /// </summary>
    [SerializablePortable]
    public struct ErrorInfo
    {
        /// <summary>
        /// возвращает дату/время возникновения ошибки (в UTC)
        /// </summary>
        public DateTime DateTimeUtc { get; set; }

        /// <summary>
        /// возвращает текст сообщения об ошибке
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// возвращает код ошибки
        /// </summary>
        public HttpErrorCode ErrorCode { get; set; }

        /// <summary>
        /// возвращает информацию, была ли ошибка
        /// </summary>
        public bool HasValue => !string.IsNullOrEmpty(this.ErrorMessage) || this.ErrorCode != 0;

        /// <summary>
        /// возвращает структуру без информации об ошибке
        /// </summary>
        public static ErrorInfo Empty => default(ErrorInfo);
    }
}
