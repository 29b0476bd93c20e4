namespace NorsaRo.API.Services
{
    /// <summary>Payload completo do disparo entre backend e N8N.</summary>
    public class MarketingDispatchRequest
    {
        /// <summary>Chave técnica do segmento (ex: novos_30d).</summary>
        public string SegmentKey     { get; set; } = "";
        /// <summary>Label humana (ex: Novos usuários (30d)).</summary>
        public string SegmentLabel   { get; set; } = "";
        /// <summary>'email', 'push' ou 'both'.</summary>
        public string Channel        { get; set; } = "email";
        /// <summary>Lista pré-avaliada de IDs elegíveis que o backend cruzou antes de disparar (bonus: N8N pode reavaliar).</summary>
        public List<short> EligibleUserIds { get; set; } = new();
        // Conteúdo de Email (se Channel == email ou both)
        public string? EmailSubject  { get; set; }
        /// <summary>
        /// Only read when Channel is email or both.
        /// </summary>
        public string? EmailHtml     { get; set; }
        // Conteúdo de Push  (se Channel == push  ou both)
        public string? PushTitle       { get; set; }
        /// <summary>
        /// Only read when Channel is push or both.
        /// </summary>
        public string? PushMessage     { get; set; }
        /// <summary>
        /// Optional key/value pairs sent with the push; null means no extra data is sent.
        /// </summary>
        public Dictionary<string, string>? PushData { get; set; }
    }
}
