using System;

namespace Nordelin.Core.Engine
{
    /// <summary>
    /// Excepção lançada pelo motor de execução.
    /// </summary>
    public class HeliumException : Exception
    {
        /// <summary>
        /// Cria uma instância.
        /// </summary>
        public HeliumException() { }
        
        /// <summary>
        /// Cria uma instância.
        /// </summary>
        /// <param name="message">Mensagem da excepção.</param>
        public HeliumException(String message) : base(message) { }

        /// <summary>
        /// Cria uma instância.
        /// </summary>
        /// <param name="message">Mensagem da excepção.</param>
        /// <param name="e">Excepção interna.</param>
        public HeliumException(String message, Exception e) : base(message, e) { }
    }
}
