using System;

namespace EInvVat
{
    /// <summary>
    /// Пользовательское исключение ошибок связанных с работой сервиса электронного документооборота системы "Налоги".
    /// </summary>
    public class EInvVatException : Exception
    {
        /// <summary>
        /// Последняя ошибка сервиса.
        /// </summary>
        public string? ServiceLastError { get; private set; }

        /// <summary>
        /// Код ошибки.
        /// </summary>
        public int ErrorCode { get; private set; } = 0;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="EInvVatException"/>.
        /// </summary>
        public EInvVatException() { }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="EInvVatException"/> с указанным сообщением об ошибке.
        /// </summary>
        /// <param name="message">Сообщение, описывающее данное исключение.</param>
        public EInvVatException(string message) : base(message) { }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="EInvVatException"/> с указанием сообщения, последней ошибки и кода ошибки.
        /// </summary>
        /// <param name="message">Сообщение, описывающее данное исключение.</param>
        /// <param name="lastError">Последняя ошибка.</param>
        /// <param name="code">Код ошибки.</param>
        public EInvVatException(string message, string? lastError, int code) : base(message)
        {
            // Only this constructor sets these two properties. The other constructors leave
            // ServiceLastError null and ErrorCode at 0, so 0 means that no code was given. A null
            // lastError is stored as is.
            ServiceLastError = lastError;
            // Signature verification in EInvVatUtils passes code 2. The subclass inherits both
            // properties, so a handler that catches EInvVatException also receives signature
            // errors together with their code.
            ErrorCode = code;
        }
    }

    /// <summary>
    /// Пользовательское исключение ошибок связанных с проверкой ЭЦП.
    /// </summary>
    public class EInvVatVerifySignException : EInvVatException
    {
        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="EInvVatVerifySignException"/>.
        /// </summary>
        public EInvVatVerifySignException() { }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="EInvVatVerifySignException"/> с указанным сообщением об ошибке.
        /// </summary>
        /// <param name="message">Сообщение, описывающее данное исключение.</param>
        public EInvVatVerifySignException(string message) : base(message) { }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="EInvVatVerifySignException"/> с указанием сообщения, последней ошибки и кода ошибки.
        /// </summary>
        /// <param name="message">Сообщение, описывающее данное исключение.</param>
        /// <param name="lastError">Последняя ошибка.</param>
        /// <param name="code">Код ошибки.</param>
        public EInvVatVerifySignException(string message, string? lastError, int code) : base(message, lastError, code) { }
    }
}
