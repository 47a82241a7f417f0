/*
 * Defines the exception that signals a file whose integrity could not be confirmed, with or
 * without an inner cause.
 */
using System;

namespace PelsaRia.Services;

/// <summary>
/// Exception levée quand l'intégrité d'un fichier n'est pas confirmée.
/// </summary>
public sealed class FileIntegrityException : Exception
{
    public FileIntegrityException(string message) : base(message) { }
    public FileIntegrityException(string message, Exception inner) : base(message, inner) { }
}
