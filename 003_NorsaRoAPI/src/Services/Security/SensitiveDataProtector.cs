/*
 * Encrypts sensitive strings with ASP.NET Core Data Protection and derives lowercase hex SHA-256
 * hashes for CPF values and tokens. InMemoryXmlRepository supplies a fixed key ring parsed from an
 * XML string. That string is either a single key element or a root whose children are the keys,
 * and any expirationDate in them is rewritten to a fixed far-future value. SensitiveDataProtector
 * marks its ciphertext with a prefix, so Protect and Unprotect return plain or already-protected
 * values unchanged and never wrap a value twice.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.Repositories;

namespace NorsaRo.API.Services.Security;

public class InMemoryXmlRepository : IXmlRepository
{
    private readonly List<XElement> _elements;
    public InMemoryXmlRepository(string keysXml)
    {
        _elements = new List<XElement>();
        try
        {
            XDocument doc = XDocument.Parse(keysXml);
            if (doc.Root?.Name.LocalName == "key")
            {
                RemoveExpiration(doc.Root);
                _elements.Add(doc.Root);
            }
            else if (doc.Root is not null)
            {
                foreach (var child in doc.Root.Elements())
                {
                    RemoveExpiration(child);
                    _elements.Add(child);
                }
            }
        }
        catch
        {
            // Text that does not parse as a document is read again as a single element, and if
            // that also fails the exception leaves the constructor.
            XElement element = XElement.Parse(keysXml);
            RemoveExpiration(element);
            _elements.Add(element);
        }
    }
    public IReadOnlyCollection<XElement> GetAllElements() => _elements.AsReadOnly();
    public void StoreElement(XElement element, string friendlyName) { }
    
    private static void RemoveExpiration(XElement keyElement)
    {
        var expirationDate = keyElement.Element("expirationDate");
        if (expirationDate != null)
        {
            expirationDate.Value = "2099-12-31T23:59:59.0000000Z";
        }
    }
}

public class SensitiveDataProtector : ISensitiveDataProtector
{
    private const string Prefix = "PZ1:";
    private readonly IDataProtector _protector;

    public SensitiveDataProtector(IDataProtectionProvider provider)
    {
        // The purpose string isolates these payloads, so changing it makes values protected
        // earlier impossible to unprotect.
        _protector = provider.CreateProtector("NorsaRo.SensitiveData.v1");
    }

    public string Protect(string plaintext)
    {
        // Null and empty input come back as they are, so callers can pass optional fields without
        // checking them first.
        if (string.IsNullOrEmpty(plaintext)) return plaintext;
        if (IsProtected(plaintext)) return plaintext;
        return Prefix + _protector.Protect(plaintext);
    }

    public string Unprotect(string protectedValue)
    {
        if (string.IsNullOrEmpty(protectedValue)) return protectedValue;
        if (!IsProtected(protectedValue)) return protectedValue;
        return _protector.Unprotect(protectedValue.Substring(Prefix.Length));
    }

    public bool IsProtected(string? value)
    {
        return !string.IsNullOrEmpty(value) && value.StartsWith(Prefix, StringComparison.Ordinal);
    }

    public string ComputeCpfHash(string? cpf)
    {
        if (string.IsNullOrEmpty(cpf)) return string.Empty;
        // Only digits are hashed, so "123.456.789-09" and "12345678909" give the same hash, and
        // input with no digits gives an empty string.
        var digits = new string(cpf.Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return string.Empty;

        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(digits);
        var hashBytes = sha256.ComputeHash(bytes);
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    public string ComputeTokenHash(string? token)
    {
        if (string.IsNullOrEmpty(token)) return string.Empty;
        // Trimming makes a token with surrounding whitespace hash the same as the bare token.
        var normalized = token.Trim();
        if (normalized.Length == 0) return string.Empty;

        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(normalized);
        var hashBytes = sha256.ComputeHash(bytes);
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }
}
