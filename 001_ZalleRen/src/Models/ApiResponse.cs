/*
 * Carries a success flag and a message, plus a typed payload in the generic form. Properties are
 * init-only, so each result is built once through Ok or Fail.
 */
namespace ZalleRen.Models;

public sealed class ApiResponse<T>
{
    public bool Success { get; init; }
    public T? Data { get; init; }

    public static ApiResponse<T> Ok(T data, string message = "OK")
        => new() { Success = true, Message = message, Data = data };

    /// <summary>
    /// Leaves Data at default(T), so callers check Success before reading it.
    /// </summary>
    public static ApiResponse<T> Fail(string message)
        => new() { Success = false, Message = message };

    public string Message { get; init; } = string.Empty;
}

public sealed class ApiResponse
{
    public bool Success { get; init; }

    public static ApiResponse Ok(string message = "OK")
        => new() { Success = true, Message = message };

    public static ApiResponse Fail(string message)
        => new() { Success = false, Message = message };

    public string Message { get; init; } = string.Empty;
}
