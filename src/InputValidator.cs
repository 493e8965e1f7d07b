/*
 * Checks one query value against its field's configured rules (required, maximum length and
 * regular expression) and throws an ArgumentException with a Spanish message at the first rule
 * broken.
 */
using System;
using System.Text.Json;
using System.Text.RegularExpressions;

public static class InputValidator
{
    public static string ValidateField(string value, string fieldName, JsonElement fieldConfig)
    {
        bool required = fieldConfig.GetProperty("required").GetBoolean();
        int maxLength = fieldConfig.GetProperty("maxLength").GetInt32();
        string pattern = fieldConfig.GetProperty("pattern").GetString();

        // A blank optional value becomes an empty string and skips the length and pattern checks.
        if (string.IsNullOrWhiteSpace(value))
        {
            if (required)
                throw new ArgumentException($"El campo '{fieldName}' es obligatorio.");
            return string.Empty;
        }

        if (value.Length > maxLength)
            throw new ArgumentException(
                $"El campo '{fieldName}' supera la longitud máxima permitida de {maxLength} caracteres.");

        if (!Regex.IsMatch(value, pattern))
            throw new ArgumentException(
                $"El campo '{fieldName}' contiene caracteres no válidos.");

        return value;
    }
}
