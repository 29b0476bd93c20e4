namespace NorsaRo.API.Services.SharedAccount;

/// <summary>
/// Papel de quem acessa uma conta, do menor ao maior privilégio (comparável com &lt; e &gt;).
/// </summary>
public enum AccessRole { Viewer = 0, Editor = 1, Collaborator = 2, Owner = 3 }
