/*
 * Wraps a service result in a success flag, an optional message, the data and an error list.
 */
namespace DorlaLio.Application.Common;

public class ApiResponse<T>
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public T? Data { get; set; }
    public IEnumerable<string>? Errors { get; set; }

    public static ApiResponse<T> Ok(T? data, string? message = null)
        => new() { Success = true, Data = data, Message = message };

    /// <summary>
    /// A failure leaves Data at its default, which is null for reference types.
    /// </summary>
    public static ApiResponse<T> Fail(string? message, IEnumerable<string>? errors = null)
        => new() { Success = false, Message = message, Errors = errors };
}
