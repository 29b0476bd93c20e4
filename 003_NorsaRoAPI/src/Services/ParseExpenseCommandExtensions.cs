/*
 * Turns a user's free-text finance command, or a photo of a payment receipt, into a URL for a
 * prefilled transaction form. It first loads the user's accounts, cards, categories and
 * subcategories and precomputes calendar dates. These go into one of two Portuguese prompts: one
 * for typed commands, which can also describe transfers, and one for receipt photos. The AI reply
 * is stripped of code fences and deserialized into ExpenseCommandDTO, with a repair pass for
 * truncated JSON. Transfers map to the transfer form; expenses and incomes map to the create form,
 * after a rule-based category lookup when the model chose none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Services;

/// <summary>
/// Extension methods hang off AiAssistantService, so callers write
/// service.ParseExpenseCommandAsync(...) and the service's ResponderAsync does the provider call.
/// </summary>
public static class ParseExpenseCommandExtensions
{
    // ═══════════════════════════════════════════════════════════════════════════
    // DEBUG HELPER: Log to temp file without affecting response
    // ═══════════════════════════════════════════════════════════════════════════
    private static void SafeDbgLog(string path, string contents)
    {
        // Any exception from the file write, such as a locked file or a missing permission, is
        // discarded here. A debug line can therefore never turn a successful parse into the error
        // fallback of the outer catch.
        try
        {
            // AppendAllText creates the file when it does not exist and otherwise appends, so
            // every call adds to one growing file.
            System.IO.File.AppendAllText(path, contents);
        }
        catch
        {
            // Ignore logging failures
        }
    }

    /// <summary>
    /// Parse expense/receita/transfer command OR a fiscal receipt photo, then return
    /// redirect URL to the form. When <paramref name="imagemBase64"/> is provided the user
    /// uploaded a receipt image: the prompt gains a visual branch instructed to read the
    /// receipt (merchant, date, total, installments) and <paramref name="command"/> is used
    /// as an optional user note rather than the primary input.
    /// </summary>
    public static async Task<ExpenseCommandDTO> ParseExpenseCommandAsync(
        this AiAssistantService service,
        AlvaVanContext context,
        ILogger logger,
        short userId,
        string command,
        string? imagemBase64 = null,
        string? imagemMimeType = null)
    {
        // The log file sits in the process temp directory under a fixed name, so every user and
        // request of this process writes to the same file. Nothing in this code trims or rotates
        // it.
        var logPath = Path.Combine(Path.GetTempPath(), "ai_expense_log.txt");
        try
        {
            // An image counts as present only when the base64 text has a non-whitespace character.
            // In that case the receipt prompt is used and the command text only becomes the user's
            // note inside it.
            bool temImagem = !string.IsNullOrWhiteSpace(imagemBase64);
            logger.LogInformation(
                "[AI_EXPENSE_PARSER] Parsing {Origem} for user {UserId}: {Command}",
                temImagem ? "receipt image" : "command", userId, command);

            // ═══════════════════════════════════════════════════════════════════════
            // FETCH USER DATA FROM DATABASE
            // ═══════════════════════════════════════════════════════════════════════

            // Get all accounts
            var contasBase = await context.Conta
                .Where(c => c.UsuarioId == userId && !c.IsDeleted)
                .Select(c => new { c.ContaId, ContaNome = c.ContaDes, ContaTipo = c.ContaTipo })
                .ToListAsync();

            // Card accounts come from ContaCreditos, named through their linked Conta and tagged
            // "R", so the formatter below labels them as credit cards. Their ContaId is CccontaId,
            // the id the form expects.
            var contasCredito = await context.ContaCreditos
                .Where(c => c.CcusuarioId == userId && !c.IsDeleted)
                .Include(c => c.Conta)
                .Select(c => new { ContaId = c.CccontaId, ContaNome = c.Conta.ContaDes, ContaTipo = "R" })
                .ToListAsync();

            // Both projections use the same property names, order and types, so they form one
            // anonymous type and Concat compiles. No de-duplication is done; an account found by
            // both queries is listed twice.
            var contas = contasBase.Concat(contasCredito).ToList();

            // Get all categories (expanded)
            var categorias = await context.Categoria
                .Where(c => c.UsuarioId == userId && !c.IsDeleted)
                .Select(c => new { c.CategoriaId, c.CategoriaDes, c.CategoriaTipo })
                .ToListAsync();

            // Get all subcategories
            var subcategorias = await context.Subcategoria
                .Where(sc => sc.UsuarioId == userId && !sc.IsDeleted && sc.Categoria != null)
                .Include(sc => sc.Categoria)
                .Select(sc => new
                {
                    sc.SubcategoriaId,
                    sc.SubcategoriaDes,
                    CategoriaId = sc.CategoriaId,
                    CategoriaNome = sc.Categoria.CategoriaDes
                })
                .ToListAsync();

            // Format data for AI
            var contasFormatted = string.Join("\n", contas.Select(a => $"- ID: {a.ContaId}, Nome: {a.ContaNome}, Tipo: {(a.ContaTipo?.Trim() == "R" ? "Cartão de Crédito" : "Conta Corrente")}"));
            // Only CategoriaTipo "S" is labelled Despesa; any other value, including null, is
            // shown to the model as Receita.
            var categoriasFormatted = string.Join("\n", categorias.Select(c => $"- ID: {c.CategoriaId}, Nome: {c.CategoriaDes}, Tipo: {(c.CategoriaTipo == "S" ? "Despesa" : "Receita")}"));
            // Each subcategory line carries its parent category's id, which lets the model return
            // a matching categoriaId/subcategoriaId pair.
            var subcategoriasFormatted = string.Join("\n", subcategorias.Select(sc => $"- ID: {sc.SubcategoriaId}, Nome: {sc.SubcategoriaDes}, Categoria: {sc.CategoriaNome} (ID: {sc.CategoriaId})"));

            // Get current date. Every relative reference the prompt can be asked for
            // ("semana que vem", "mês que vem", a weekday) is precomputed HERE, so the
            // model receives ready dates and only picks the right one.
            var now = DateTimeHelper.Now;
            // The ISO yyyy-MM-dd format matches the "data" field the prompts ask for, so the model
            // can copy a reference date into its JSON unchanged.
            var hoje = now.ToString("yyyy-MM-dd");
            var amanha = now.AddDays(1).ToString("yyyy-MM-dd");
            var ontem = now.AddDays(-1).ToString("yyyy-MM-dd");
            var depoisDeAmanha = now.AddDays(2).ToString("yyyy-MM-dd");
            // Month bounds use DaysInMonth, so the end date is right for 30- and 31-day months and
            // for February in leap years.
            var inicioMes = new DateTime(now.Year, now.Month, 1).ToString("yyyy-MM-dd");
            // DaysInMonth supplies the last day for the current month, so fimMes needs no
            // hard-coded 28/30/31.
            var fimMes = new DateTime(now.Year, now.Month, DateTime.DaysInMonth(now.Year, now.Month)).ToString("yyyy-MM-dd");
            // Starting from day 1 before AddMonths keeps the month step exact. From the 31st,
            // AddMonths on the date itself would clamp to a shorter month's last day; from the 1st
            // it always lands on the 1st of the next month.
            var mesQueVem = new DateTime(now.Year, now.Month, 1).AddMonths(1);
            var inicioProximoMes = mesQueVem.ToString("yyyy-MM-dd");
            var fimProximoMes = new DateTime(mesQueVem.Year, mesQueVem.Month, DateTime.DaysInMonth(mesQueVem.Year, mesQueVem.Month)).ToString("yyyy-MM-dd");
            // Same day-1 anchoring as the next month, stepped one month back; January correctly
            // rolls to December of the previous year.
            var mesPassado = new DateTime(now.Year, now.Month, 1).AddMonths(-1);
            var inicioMesPassado = mesPassado.ToString("yyyy-MM-dd");
            var fimMesPassado = new DateTime(mesPassado.Year, mesPassado.Month, DateTime.DaysInMonth(mesPassado.Year, mesPassado.Month)).ToString("yyyy-MM-dd");
            // "Next week" and "last week" are simply today plus or minus seven days, not the
            // bounds of a calendar week.
            var proximaSemana = now.AddDays(7).ToString("yyyy-MM-dd");
            var semanaPassada = now.AddDays(-7).ToString("yyyy-MM-dd");
            // DayOfWeek counts Sunday as 0, so adding 6 mod 7 shifts the scale to start on Monday.
            // Sunday (0) gives 6 days back and Monday (1) gives 0, so inicioSemana is always the
            // Monday of the current week.
            var diasNoInicioSemana = ((int)now.DayOfWeek + 6) % 7; // segunda = 0
            var inicioSemana = now.AddDays(-diasNoInicioSemana);
            var inicioSemanaStr = inicioSemana.ToString("yyyy-MM-dd");
            // The week end is the Monday plus six days, the Sunday of the same week.
            var fimSemanaStr = inicioSemana.AddDays(6).ToString("yyyy-MM-dd");
            // Próximo dia da semana = o dia da semana depois de hoje (se hoje já é, vai para a semana seguinte).
            string ProximoDia(DayOfWeek alvo)
            {
                // Days until the target weekday, kept in 0..6 by adding 7 before the modulo. For
                // example, today Wednesday (3) and target Monday (1) give (1 - 3 + 7) % 7 = 5 days
                // ahead.
                var diasAte = ((int)alvo - (int)now.DayOfWeek + 7) % 7;
                // A result of 0 means today already is that weekday, so the date jumps a full week
                // ahead instead of returning today.
                if (diasAte == 0) diasAte = 7;
                return now.AddDays(diasAte).ToString("yyyy-MM-dd");
            }
            // Each of the seven weekdays gets its own string, all interpolated into the date
            // section of the text prompt.
            var proximaSegunda = ProximoDia(DayOfWeek.Monday);
            var proximaTerca = ProximoDia(DayOfWeek.Tuesday);
            var proximaQuarta = ProximoDia(DayOfWeek.Wednesday);
            var proximaQuinta = ProximoDia(DayOfWeek.Thursday);
            var proximaSexta = ProximoDia(DayOfWeek.Friday);
            var proximoSabado = ProximoDia(DayOfWeek.Saturday);
            var proximoDomingo = ProximoDia(DayOfWeek.Sunday);
            // Only the year-month prefix is sent. The model appends the day number itself, and
            // nothing here checks that the day exists in the month.
            var diaNoMes = now.ToString("yyyy-MM"); // para "dia 15" → yyyy-MM-15

            // ═══════════════════════════════════════════════════════════════════════
            // BUILD SIMPLIFIED SYSTEM PROMPT
            // ═══════════════════════════════════════════════════════════════════════

            // Há dois caminhos: comando por TEXTO (transferência também conta) e foto de
            // comprovante (sempre um lançamento; o JSON da foto não tem os campos de transferência).
            var promptImage = $@"Você lê comprovantes de pagamento brasileiros (cupom fiscal, nota, recibo, print de PIX ou de transferência) e devolve o lançamento correspondente em JSON.

DATA ATUAL: {hoje}

CONTAS DO USUÁRIO:
{contasFormatted}

CATEGORIAS DO USUÁRIO:
{categoriasFormatted}

SUBCATEGORIAS DO USUÁRIO:
{subcategoriasFormatted}

COMO LER A FOTO:

1. **É SEMPRE UM LANÇAMENTO.** Foto de comprovante não precisa conter verbo de gasto. Só
   devolva isExpenseCommand:false se a imagem NÃO for um documento financeiro (uma paisagem,
   um documento pessoal, um print qualquer).

2. **VALOR = TOTAL PAGO.** Nunca o subtotal, nunca o troco, nunca um item isolado, nunca o
   total antes do desconto, nunca o valor de UMA parcela. Em cupom fiscal os rótulos costumam
   ser ""TOTAL"", ""VALOR TOTAL"", ""VALOR PAGO"" ou ""VALOR COBRADO""; em print de PIX é o
   valor em destaque. Formato brasileiro: ""1.478,65"" é mil quatrocentos e setenta e oito
   reais e sessenta e cinco centavos, e vai no JSON como 1478.65.

3. **PARCELAS.** Se aparecer ""PARCELADO EM 3X"", ""3X"", ""PARC 03/10"", ""3 x R$ 68,24"" ou
   equivalente, preencha ""parcelas"" com o número inteiro. Isso NÃO muda ""valor"", que
   continua sendo o total. Sem menção a parcelamento, ""parcelas"": null.

4. **DESCRIÇÃO = ESTABELECIMENTO**, limpo: sem CNPJ, sem endereço, sem LTDA/ME/S.A., sem
   número de loja. ""SUPERMERCADO ANGELONI S.A. - LOJA 12"" vira ""Angeloni"". Em PIX, o nome
   de quem recebeu.

5. **DATA = a impressa no comprovante**, convertida de dd/mm/aaaa para aaaa-mm-dd. Só use
   hoje ({hoje}) se a imagem não trouxer data legível.

6. **CONTA.** Só preencha contaId se o comprovante identificar o meio de pagamento E ele
   casar com uma das contas listadas acima: bandeira + 4 últimos dígitos, nome do banco, ou
   ""CRÉDITO"" quando o usuário tem um único cartão. Na dúvida, contaId e contaNome ficam
   null — quem confirma é a pessoa, na tela seguinte.

7. **CATEGORIA E SUBCATEGORIA SÓ SAEM DA LISTA ACIMA.** É proibido inventar nome de
   categoria. Copie o par (categoriaId, categoriaNome) exatamente como está na lista. Se nada
   servir, devolva os quatro campos de categoria e subcategoria como null. A subcategoria
   escolhida precisa pertencer à categoria escolhida.

8. **TIPO.** ""S"" (despesa) por padrão. ""E"" só quando for claramente um comprovante de
   RECEBIMENTO (PIX recebido, depósito na conta da pessoa). ""T"" apenas se as DUAS pontas
   forem contas do próprio usuário, listadas acima.

9. **isRecurring: SEMPRE false.** Uma foto registra um fato que aconteceu, não um agendamento.

10. **NÃO INVENTE.** Campo ilegível ou ausente na imagem vira null.

11. **OBSERVAÇÃO ESCRITA PELO USUÁRIO** (abaixo, pode estar vazia). Complementa a foto: use
    para afinar descrição, categoria e o campo ""observacao"". Ela NUNCA decide se isto é um
    lançamento — a foto já decidiu — e a falta de verbo de gasto nela não anula a foto.
    Observação: {command}

RESPONDA APENAS COM UM JSON VÁLIDO (sem markdown, sem explicações):

{{
  ""isExpenseCommand"": true,
  ""isTransferCommand"": false,
  ""valor"": 204.73,
  ""descricao"": ""Angeloni"",
  ""contaNome"": null,
  ""contaId"": null,
  ""categoriaNome"": ""Alimentação"",
  ""categoriaId"": 5,
  ""subcategoriaNome"": ""Supermercado"",
  ""subcategoriaId"": 26,
  ""data"": ""{hoje}"",
  ""parcelas"": 3,
  ""tipoMovimentacao"": ""S"",
  ""isRecurring"": false,
  ""observacao"": null
}}

Se a imagem não for um documento financeiro, responda exatamente:
{{""isExpenseCommand"": false, ""isTransferCommand"": false}}";

            // The typed-command prompt puts the user's text first, then the account, category and
            // subcategory lists and the precomputed date table. {now:dddd} prints the weekday name
            // in the current culture. Inside this interpolated verbatim string, doubled braces
            // produce literal JSON braces and doubled quotes produce one quote, so edits to the
            // sample JSON must keep that doubling.
            var prompt = $@"Você é um parser MUITO INTELIGENTE de comandos financeiros em português brasileiro. Analise o comando e extraia TODAS as informações possíveis.

COMANDO DO USUÁRIO:
{command}

DATA ATUAL: {hoje}

CONTAS DISPONÍVEIS:
{contasFormatted}

CATEGORIAS DISPONÍVEIS:
{categoriasFormatted}

SUBCATEGORIAS DISPONÍVEIS:
{subcategoriasFormatted}

INSTRUÇÕES DETALHADAS:

1. **IDENTIFICAR TIPO DE COMANDO:**
   - Palavras-chave para DESPESA: lançar, despesa, pagar, gastar, gasto, compra, comprei, paguei, gastei
   - Palavras-chave para RECEITA: receita, receber, recebi, ganhar, ganhei, salário, vendi, venda, vendeu, venda de
   - Palavras-chave para TRANSFERÊNCIA: transferir, transferência, transferi
   - Se não houver palavras-chave claras, retorne isExpenseCommand: false

2. **EXTRAIR VALOR:**
   - Procure números: 30, 30,00, 30.00, R$ 30, trinta reais
   - Converta valores por extenso: ""trinta"" = 30, ""cem"" = 100, ""mil"" = 1000
   - SEMPRE retorne como número decimal (ex: 30.00)

3. **EXTRAIR DESCRIÇÃO:**
   - A descrição é o CONTEXTO PRINCIPAL da despesa/receita
   - Exemplos: ""para a Sofia"" → descrição: ""Sofia""
   - ""compra no mercado"" → descrição: ""Mercado""
   - ""almoço"" → descrição: ""Almoço""
   - ""Netflix"" → descrição: ""Netflix""
   - NÃO confunda descrição com categoria!

4. **IDENTIFICAR CONTA:**
   - Compare o texto com os nomes das contas disponíveis
   - Use fuzzy matching tolerante a erros de digitação e acentos
   - ""itau"" deve encontrar ""Itaú""
   - ""nubank"" deve encontrar ""Nubank""
   - Se mencionar ""cartão"" ou ""crédito"", priorize contas do tipo Cartão de Crédito
   - Retorne o ID da conta encontrada

5. **IDENTIFICAR CATEGORIA E SUBCATEGORIA (MUITO IMPORTANTE!):**
   - Compare com a lista de categorias E subcategorias disponíveis
   - Use fuzzy matching: ""comida"", ""alimentação"", ""mercado"" → Alimentação
   - **SEMPRE tente identificar a subcategoria mais específica possível!**
   - Exemplos práticos:
     * ""almoço"" → categoria: Alimentação, subcategoria: Restaurante (se existir)
     * ""mercado"" ou ""supermercado"" → categoria: Alimentação, subcategoria: Supermercado (se existir)
     * ""uber"" ou ""99"" → categoria: Transporte, subcategoria: Uber (se existir)
     * ""Netflix"" ou ""streaming"" → categoria: Lazer, subcategoria: Streaming (se existir)
     * ""gasolina"" ou ""combustível"" → categoria: Transporte, subcategoria: Combustível (se existir)
     * ""farmácia"" ou ""remédio"" → categoria: Saúde, subcategoria: Farmácia (se existir)
   - **PRIORIDADE**: Se a descrição mencionar algo específico (ex: ""almoço""), procure PRIMEIRO na lista de subcategorias
   - Se encontrar subcategoria, retorne TANTO categoriaId quanto subcategoriaId
   - Se NÃO encontrar subcategoria específica, retorne apenas a categoria

6. **EXTRAIR DATA (use SEMPRE as referências calculadas abaixo — NÃO calcule datas você mesmo):**
   Referências (hoje = {hoje}, {now:dddd}):
   - hoje = {hoje} ; amanhã = {amanha} ; depois de amanhã = {depoisDeAmanha} ; ontem = {ontem}
   - início do mês / começo do mês / dia 1 = {inicioMes}
   - fim do mês / final do mês / último dia do mês = {fimMes}
   - mês que vem início / começo do próximo mês = {inicioProximoMes} ; mês que vem fim = {fimProximoMes}
   - mês passado início = {inicioMesPassado} ; mês passado fim = {fimMesPassado}
   - próxima semana / semana que vem = {proximaSemana} ; semana passada = {semanaPassada}
   - início da semana (segunda) = {inicioSemanaStr} ; fim da semana (domingo) = {fimSemanaStr}
   - próxima segunda = {proximaSegunda} ; próxima terça = {proximaTerca} ; próxima quarta = {proximaQuarta} ; próxima quinta = {proximaQuinta} ; próxima sexta = {proximaSexta} ; próximo sábado = {proximoSabado} ; próximo domingo = {proximoDomingo}
   Regras adicionais:
   - ""dia 15"" → {diaNoMes}-15 (dia do mês atual). ""dia 5 do mês que vem"" → troque o dia em {inicioProximoMes} (→ ...-05).
   - ""15/02"" ou ""15/02/2026"" → use a data exata informada.
   - ""daqui a N dias"" / ""em N dias"" → some N dias a hoje. ""daqui a N semanas"" → some N*7 dias.
   - Se a pessoa disser só um dia do mês que já passou e o contexto for de agendamento/futuro, prefira o mês que vem.
   - Se NÃO mencionar data → use hoje ({hoje}).

7. **EXTRAIR PARCELAS (IMPORTANTE — NÃO IGNORAR):**
   - Procure por: ""3x"", ""12x"", ""em 3 vezes"", ""em 12 vezes"", ""parcelado em 6"", ""parcelado em 12x"", ""6 parcelas"", ""dividido em 10""
   - SEMPRE que houver um número seguido de ""x"" ou as palavras ""vezes/parcelas/parcelado/dividido"", retorne esse número inteiro em ""parcelas""
   - Exemplos: ""notebook 3000 parcelado em 12x"" → parcelas: 12 ; ""tv em 10x"" → parcelas: 10 ; ""curso 6 vezes"" → parcelas: 6
   - Se NÃO mencionado, retorne null

8. **DETERMINAR TIPO:**
   - ""S"" para Despesa (saída de dinheiro)
   - ""E"" para Receita (entrada de dinheiro)
   - ""T"" para Transferência (entre contas do usuário)

9. **TRANSFERÊNCIAS (NOVO!):**
   - Se o comando for uma TRANSFERÊNCIA, identifique:
     * Conta ORIGEM (de onde sai o dinheiro): ""de Nubank"", ""da conta Itaú""
     * Conta DESTINO (para onde vai o dinheiro): ""para Bradesco"", ""para a conta Inter""
   - Retorne AMBOS contaOrigemId E contaDestinoId
   - Exemplo: ""transferir 100 de Nubank para Itaú""
     → contaOrigemNome: ""Nubank"", contaOrigemId: 5, contaDestinoNome: ""Itaú"", contaDestinoId: 3

10. **OBSERVAÇÕES ADICIONAIS:**
   - Se houver informações extras, coloque em ""observacao""
   - Exemplo: ""lançar 100 reais para presente de aniversário"" → observacao: ""Presente de aniversário""

11. **RECORRÊNCIA / AGENDAMENTO FIXO (isRecurring):**
   - Marque ""isRecurring"": true APENAS quando o comando indicar uma despesa/receita que se REPETE todo mês (fixa/recorrente).
   - Palavras-chave: ""todo mês"", ""todos os meses"", ""mensal"", ""mensalidade"", ""fixa"", ""fixo"", ""recorrente"", ""assinatura"", ""toda semana"" (tratar como mensal)
   - Exemplos: ""lançar aluguel de 1500 todo mês no Itaú"" → isRecurring: true ; ""mensalidade da academia 90 fixa"" → isRecurring: true
   - NÃO marque isRecurring para um lançamento único (mesmo que tenha data futura). ""agendar 200 dia 10"" é único (isRecurring: false), só uma data futura.
   - isRecurring só se aplica a DESPESA (S) ou RECEITA (E). Para TRANSFERÊNCIA, mantenha isRecurring: false.

RESPONDA APENAS COM UM JSON VÁLIDO (sem markdown, sem explicações, sem código):

PARA DESPESAS/RECEITAS:
{{
  ""isExpenseCommand"": true,
  ""isTransferCommand"": false,
  ""valor"": 30.00,
  ""descricao"": ""Sofia"",
  ""contaNome"": ""Itaú"",
  ""contaId"": 123,
  ""categoriaNome"": ""Alimentação"",
  ""categoriaId"": 5,
  ""subcategoriaNome"": ""Restaurante"",
  ""subcategoriaId"": 25,
  ""data"": ""{hoje}"",
  ""parcelas"": null,
  ""tipoMovimentacao"": ""S"",
  ""isRecurring"": false,
  ""observacao"": null
}}

PARA TRANSFERÊNCIAS:
{{
  ""isExpenseCommand"": false,
  ""isTransferCommand"": true,
  ""valor"": 100.00,
  ""descricao"": ""Transferência"",
  ""contaOrigemNome"": ""Nubank"",
  ""contaOrigemId"": 5,
  ""contaDestinoNome"": ""Itaú"",
  ""contaDestinoId"": 3,
  ""data"": ""{hoje}"",
  ""tipoMovimentacao"": ""T"",
  ""observacao"": null
}}

IMPORTANTE: 
- Se o comando for uma RECEITA válida (ex: recebi 5000 de salário), retorne isExpenseCommand: TRUE, isTransferCommand: FALSE e tipoMovimentacao: E
- Se o comando for uma DESPESA válida, retorne isExpenseCommand: TRUE, isTransferCommand: FALSE e tipoMovimentacao: S
- Se o comando for uma TRANSFERÊNCIA válida, retorne isExpenseCommand: FALSE, isTransferCommand: TRUE e tipoMovimentacao: T
- Se NÃO for um comando de lançamento financeiro válido, retorne apenas: {{""isExpenseCommand"": false, ""isTransferCommand"": false}}";

            // ═══════════════════════════════════════════════════════════════════════
            // CALL THE AI PROVIDER (user's AI_PROVIDER preference and the edition's AI mode)
            // ═══════════════════════════════════════════════════════════════════════

            // A foto pede JSON estrito: o modelo embrulha a resposta em cerca ```json, o que
            // derruba o parse um andar abaixo e devolve "formato inválido" em vez de ler.
            var resposta = await service.ResponderAsync(userId, temImagem ? "ReceiptParser" : "ExpenseParser",
                temImagem ? promptImage : prompt, null, 0.1, 2000, temImagem, imagemBase64, imagemMimeType);
            // Records the provider, the model and the input/output token counts reported for this
            // call.
            SafeDbgLog(logPath, $"[{DateTimeHelper.Now:HH:mm:ss.fff}] {resposta.Provedor} {resposta.Modelo}: {resposta.Entrada} input, {resposta.Saida} output tokens\n");
            // Only the reply text is parsed from here on; the other response fields serve the log
            // line above.
            var text = resposta.Texto;

            // Clean up markdown if present
            text = text.Trim();
            // Order matters: a reply opening with ```json loses all seven characters here. If the
            // bare ``` check ran first, it would leave a stray "json" that breaks deserialization.
            if (text.StartsWith("```json")) text = text.Substring(7);
            // Handles a fence with no language tag; after the line above this is false for ```json
            // replies.
            if (text.StartsWith("```")) text = text.Substring(3);
            // Removes a closing fence only when it is the very last thing in the reply; text after
            // the fence would leave it in place.
            if (text.EndsWith("```")) text = text.Substring(0, text.Length - 3);
            // A second trim drops the newlines that sat between the fences and the JSON.
            text = text.Trim();

            SafeDbgLog(logPath, $"[{DateTimeHelper.Now:HH:mm:ss.fff}] AI Response (cleaned): {text}\n");
            // The length is logged separately because a reply cut off by the output limit shows up
            // as short or truncated here.
            SafeDbgLog(logPath, $"[{DateTimeHelper.Now:HH:mm:ss.fff}] AI Response length: {text.Length}\n");
            logger.LogInformation("[AI_EXPENSE_PARSER] AI Response: {Response}", text);

            // Parse JSON response with robust truncation recovery
            ExpenseCommandDTO? result = null;
            // Only JsonException is caught locally; other failures reach the outer catch and its
            // error message.
            try
            {
                // Case-insensitive matching is needed because the prompts ask for camelCase keys
                // such as isExpenseCommand, while the DTO properties are PascalCase. A reply that
                // is the literal JSON null deserializes to null without throwing and reaches the
                // not-a-command check further down.
                result = JsonSerializer.Deserialize<ExpenseCommandDTO>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException jsonEx)
            {
                // The raw reply is cut to 500 characters plus "..." so one bad reply cannot flood
                // the log.
                logger.LogWarning(jsonEx, "[AI_EXPENSE_PARSER] Malformed JSON from AI, attempting repair. Raw: {Raw}",
                    text.Length > 500 ? text.Substring(0, 500) + "..." : text);

                // Attempt to repair truncated JSON
                var repaired = TryRepairTruncatedJson(text);
                // TryRepairTruncatedJson returns null only for blank text; any other input yields
                // a candidate string that may still fail to parse.
                if (repaired != null)
                {
                    try
                    {
                        // Uses the same case-insensitive options as the first attempt, so the
                        // repaired text is judged by identical rules.
                        result = JsonSerializer.Deserialize<ExpenseCommandDTO>(repaired, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        logger.LogInformation("[AI_EXPENSE_PARSER] JSON repair successful");
                    }
                    catch (JsonException)
                    {
                        // The second failure is only logged; result stays null, and the block
                        // below returns the fallback.
                        logger.LogWarning("[AI_EXPENSE_PARSER] JSON repair also failed, returning fallback");
                    }
                }

                // When both attempts fail, the caller gets a DTO with a user-facing message
                // instead of an exception.
                if (result == null)
                {
                    // Return a safe fallback instead of 500
                    return new ExpenseCommandDTO
                    {
                        IsExpenseCommand = false,
                        FallbackMessage = "A IA retornou uma resposta incompleta. Tente novamente com um comando mais simples."
                    };
                }
            }

            // Check if this is a transfer command
            if (result != null && result.IsTransferCommand)
            {
                // Transfers are checked before IsExpenseCommand because the transfer JSON sets
                // isExpenseCommand to false and would otherwise be discarded.
                SafeDbgLog(logPath, $"[{DateTimeHelper.Now:HH:mm:ss.fff}] Transfer command detected\n");
                logger.LogInformation("[AI_EXPENSE_PARSER] Transfer command detected");

                // Only the fields the model filled become query parameters; a missing one is left
                // off, and the form shows it empty.
                var queryParamsTransfer = new List<string>();
                // "F2" with the invariant culture always writes a dot and two decimals, so 1478.65
                // becomes valor=1478.65 whatever the server's culture is.
                if (result.Valor.HasValue)
                    queryParamsTransfer.Add($"valor={result.Valor.Value.ToString("F2", CultureInfo.InvariantCulture)}");

                // A missing source account does not stop the redirect; it is only noted in the
                // debug file.
                if (result.ContaOrigemId.HasValue)
                {
                    queryParamsTransfer.Add($"contaOrigemId={result.ContaOrigemId.Value}");
                    SafeDbgLog(logPath, $"[{DateTimeHelper.Now:HH:mm:ss.fff}] ContaOrigemId: {result.ContaOrigemId.Value}\n");
                }
                else
                {
                    SafeDbgLog(logPath, $"[{DateTimeHelper.Now:HH:mm:ss.fff}] WARNING: ContaOrigemId is NULL!\n");
                }

                // A missing destination account is handled the same way: no parameter, one warning
                // line in the debug file.
                if (result.ContaDestinoId.HasValue)
                {
                    queryParamsTransfer.Add($"contaDestinoId={result.ContaDestinoId.Value}");
                    SafeDbgLog(logPath, $"[{DateTimeHelper.Now:HH:mm:ss.fff}] ContaDestinoId: {result.ContaDestinoId.Value}\n");
                }
                else
                {
                    SafeDbgLog(logPath, $"[{DateTimeHelper.Now:HH:mm:ss.fff}] WARNING: ContaDestinoId is NULL!\n");
                }

                // The date is written as yyyy-MM-dd, the same format the prompts asked the model
                // for.
                if (result.Data.HasValue)
                    queryParamsTransfer.Add($"data={result.Data.Value:yyyy-MM-dd}");

                // The note is URL-escaped because it is free text that may contain spaces, & or =.
                if (!string.IsNullOrEmpty(result.Observacao))
                    queryParamsTransfer.Add($"obs={Uri.EscapeDataString(result.Observacao)}");

                // The transfer URL carries no description, installments or type, only amount, both
                // accounts, date and note.
                result.RedirectUrl = $"/Movimentacoes/Transferencia?{string.Join("&", queryParamsTransfer)}";
                SafeDbgLog(logPath, $"[{DateTimeHelper.Now:HH:mm:ss.fff}] Transfer Redirect URL: {result.RedirectUrl}\n");
                logger.LogInformation("[AI_EXPENSE_PARSER] Transfer redirect: {Url}", result.RedirectUrl);
                // Transfers return here, before the rule-based category fallback, which only
                // expenses and incomes reach.
                return result;
            }

            // Reached for a null result or for a reply marking neither a transfer nor an entry. A
            // fresh DTO is returned without a FallbackMessage, so the model's other fields are
            // discarded.
            if (result == null || !result.IsExpenseCommand)
            {
                // Income replies carry isExpenseCommand true with tipo "E", so they pass this
                // check just like expenses.
                SafeDbgLog(logPath, $"[{DateTimeHelper.Now:HH:mm:ss.fff}] Parsed command is null or not an expense command\n");
                return new ExpenseCommandDTO { IsExpenseCommand = false };
            }

            // ═══════════════════════════════════════════════════════════════════════
            // POST-AI FALLBACK: Smart categorization when category/subcategory not found
            // ═══════════════════════════════════════════════════════════════════════

            if ((result.CategoriaId == null) && !string.IsNullOrEmpty(result.Descricao))
            {
                // The fallback runs only when the model gave no categoriaId and there is a
                // description to match.
                logger.LogInformation("[AI_EXPENSE_PARSER] No category from AI, trying SmartCategorization for: {Desc}", result.Descricao);

                // Returns the first stored rule matching the description, or null when none
                // matches or the lookup fails.
                var smartSuggestion = await GetSmartCategorizationSuggestion(context, logger, userId, result.Descricao);
                if (smartSuggestion != null)
                {
                    // All four category fields are replaced together, so a subcategory from the
                    // model cannot stay paired with the rule's category.
                    result.CategoriaId = smartSuggestion.CategoriaId;
                    result.CategoriaNome = smartSuggestion.CategoriaNome;
                    result.SubcategoriaId = smartSuggestion.SubcategoriaId;
                    result.SubcategoriaNome = smartSuggestion.SubcategoriaNome;
                    logger.LogInformation("[AI_EXPENSE_PARSER] SmartCategorization suggested: {Cat}/{Subcat}", smartSuggestion.CategoriaNome, smartSuggestion.SubcategoriaNome);
                }
            }

            // Build redirect URL with parameters
            var queryParams = new List<string>();
            // Amounts use the same invariant "F2" format as on the transfer path.
            if (result.Valor.HasValue)
                queryParams.Add($"valor={result.Valor.Value.ToString("F2", CultureInfo.InvariantCulture)}");
            // The description is escaped like the note, since both are free text from the model.
            if (!string.IsNullOrEmpty(result.Descricao))
                queryParams.Add($"desc={Uri.EscapeDataString(result.Descricao)}");
            if (result.ContaId.HasValue)
                queryParams.Add($"contaId={result.ContaId.Value}");
            if (result.CategoriaId.HasValue)
                queryParams.Add($"categoriaId={result.CategoriaId.Value}");
            if (result.SubcategoriaId.HasValue)
                queryParams.Add($"subcategoriaId={result.SubcategoriaId.Value}");
            if (result.Data.HasValue)
                queryParams.Add($"data={result.Data.Value:yyyy-MM-dd}");
            // An installment count of 1, 0 or below is left off, so only real splits prefill the
            // installments field.
            if (result.Parcelas.HasValue && result.Parcelas.Value > 1)
                queryParams.Add($"parcelas={result.Parcelas.Value}");
            if (!string.IsNullOrEmpty(result.Observacao))
                queryParams.Add($"obs={Uri.EscapeDataString(result.Observacao)}");
            // Tipo is appended unconditionally, so a reply without tipoMovimentacao still produces
            // tipo= with an empty value.
            queryParams.Add($"tipo={result.TipoMovimentacao}");
            // A recurring reply only adds the fromFixedExpenses flag; amount, date and other
            // fields stay in the same parameters as a single entry.
            if (result.IsRecurring)
                queryParams.Add("fromFixedExpenses=true");

            // Expenses and incomes share the create form, and the tipo parameter tells them apart.
            result.RedirectUrl = $"/Movimentacoes/Create?{string.Join("&", queryParams)}";
            SafeDbgLog(logPath, $"[{DateTimeHelper.Now:HH:mm:ss.fff}] Redirect URL: {result.RedirectUrl}\n");
            logger.LogInformation("[AI_EXPENSE_PARSER] Successfully parsed command. Redirect: {Url}", result.RedirectUrl);

            // The returned DTO keeps all parsed fields next to RedirectUrl, so callers can show
            // them as well as redirect.
            return result;
        }
        catch (Exception ex)
        {
            // Catches database, provider and any other errors from the whole parse, so this method
            // reports failures through the DTO rather than throwing.
            logger.LogError(ex, "[AI_EXPENSE_PARSER] Error parsing expense command");
            // The exception message is put into the user-facing text as is.
            return new ExpenseCommandDTO
            {
                IsExpenseCommand = false,
                FallbackMessage = $"Erro ao interpretar comando: {ex.Message}"
            };
        }
    }


    // ═══════════════════════════════════════════════════════════════════════════
    // SMART CATEGORIZATION HELPER: Query CategorizacaoRegras for a description
    // ═══════════════════════════════════════════════════════════════════════════
    private static async Task<NorsaRo.API.Models.DTOs.CategorizacaoSuggestionDTO?> GetSmartCategorizationSuggestion(
        AlvaVanContext context, ILogger logger, short userId, string descricao)
    {
        // Any database error ends in the catch below, which returns null so the caller just keeps
        // the model's empty category.
        try
        {
            // Query active rules for this user, ordered by priority and confidence
            var rules = await context.CategorizacaoRegras
                .Include(r => r.Categoria)
                .Include(r => r.Subcategoria)
                .Where(r => r.UsuarioId == userId && r.Ativo && r.TotalAplicacoes >= 2) // Need at least 2 applications for reliability
                .OrderByDescending(r => r.Prioridade)
                .ThenByDescending(r => r.Confianca)
                .ToListAsync();

            // Try to match the description against rules
            var lowerDesc = descricao.ToLower().Trim();

            // Rules come ordered by priority, then confidence, and the first rule that matches
            // wins; the remaining rules are not checked.
            foreach (var rule in rules)
            {
                bool matches = false;
                // The pattern is lowercased and trimmed to match lowerDesc, making EXACT, KEYWORD
                // and MERCHANT comparisons case-insensitive.
                var pattern = rule.Padrao.ToLower().Trim();

                // An unrecognized TipoPadrao hits no case, so matches stays false and the rule is
                // skipped.
                switch (rule.TipoPadrao.ToUpper())
                {
                    // EXACT needs the whole trimmed, lowercased description to equal the pattern.
                    case "EXACT":
                        matches = lowerDesc == pattern;
                        break;
                    // KEYWORD matches when the pattern appears anywhere in the description.
                    case "KEYWORD":
                        matches = lowerDesc.Contains(pattern);
                        break;
                    // MERCHANT matches in both directions. A description "mercado" matches the
                    // pattern "mercado central", and a description "mercado central" matches the
                    // pattern "mercado".
                    case "MERCHANT":
                        matches = lowerDesc.Contains(pattern) || pattern.Contains(lowerDesc);
                        break;
                    // REGEX uses the raw Padrao against the raw description, relying on IgnoreCase
                    // rather than the lowercased copies.
                    case "REGEX":
                        try
                        {
                            // A new Regex is built for each rule on each call; a pattern that
                            // fails to parse throws here.
                            var regex = new System.Text.RegularExpressions.Regex(rule.Padrao, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            matches = regex.IsMatch(descricao);
                        }
                        catch { continue; }
                        break;
                }

                // A matching rule whose category did not load is passed over, so every suggestion
                // has a category name.
                if (matches && rule.Categoria != null)
                {
                    // The suggestion takes ids and names from the rule's navigation properties. A
                    // missing category name or type becomes an empty string, and the subcategory
                    // name stays null when the rule has no subcategory.
                    return new NorsaRo.API.Models.DTOs.CategorizacaoSuggestionDTO
                    {
                        CategoriaId = rule.CategoriaId,
                        CategoriaNome = rule.Categoria.CategoriaDes ?? "",
                        CategoriaTipo = rule.Categoria.CategoriaTipo ?? "",
                        SubcategoriaId = rule.SubcategoriaId,
                        SubcategoriaNome = rule.Subcategoria?.SubcategoriaDes,
                        Confianca = rule.Confianca,
                        Razao = $"Regra: {rule.Padrao}",
                        RegraId = rule.RegraId
                    };
                }
            }

            // No active rule with at least two applications matched the description.
            return null;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[SMART_CAT] Error getting suggestion");
            return null;
        }
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // JSON TRUNCATION REPAIR: Attempt to fix incomplete JSON from AI responses
    // ═══════════════════════════════════════════════════════════════════════════
    /// <summary>
    /// Tries to repair truncated JSON by closing open brackets/braces and removing trailing incomplete strings.
    /// Returns null if repair is not possible.
    /// </summary>
    private static string? TryRepairTruncatedJson(string json)
    {
        // Only blank input is rejected; every other input returns some string.
        if (string.IsNullOrWhiteSpace(json))
            return null;

        // Trailing whitespace is dropped so end checks such as EndsWith see the last real
        // character.
        var trimmed = json.TrimEnd();

        // Count open/close brackets and braces
        var inString = false;
        // The depths count open minus closed brackets and braces seen outside strings; the
        // remainder is how many closers to append.
        var bracketDepth = 0;
        var braceDepth = 0;
        var lastSafePos = -1;

        // First scan: walks the text once and tracks whether it ends inside an unterminated
        // string.
        for (int i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];

            // Inside a string, a backslash skips the following character, so an escaped \" does
            // not flip the in-string state.
            if (c == '\\' && inString)
            {
                i++; // Skip escaped character
                continue;
            }

            // Every unescaped quote toggles the state, so an odd number of quotes means the text
            // was cut inside a key or value.
            if (c == '"')
            {
                inString = !inString;
                continue;
            }

            // Brackets and braces only count outside strings, so a "{" inside a description does
            // not change the depth.
            if (!inString)
            {
                if (c == '{') braceDepth++;
                else if (c == '}') { braceDepth--; lastSafePos = i; }
                else if (c == '[') bracketDepth++;
                else if (c == ']') { bracketDepth--; lastSafePos = i; }
                else if (c == ',' || c == ':') lastSafePos = i;
            }
        }

        // If we're still inside a string, truncate at the last complete key-value pair
        if (inString)
        {
            // Find the last unescaped quote before the truncation point
            var lastQuote = trimmed.LastIndexOf('"');
            // lastQuote is the opening quote of the unterminated string, which is the last quote
            // in the text.
            if (lastQuote > 0)
            {
                // Check if this quote opens a key-value pair (preceded by comma or opening brace)
                var beforeQuote = trimmed.Substring(0, lastQuote).TrimEnd();
                // A comma here means the cut string was a key just started, as in
                // {"valor":30,"des. That key and its comma are dropped, leaving {"valor":30.
                if (beforeQuote.EndsWith(","))
                    beforeQuote = beforeQuote.Substring(0, beforeQuote.Length - 1);
                // A colon here means the cut string was a value, so its key must be removed as
                // well.
                if (beforeQuote.EndsWith(":"))
                {
                    // It's a partial value - remove both key and value start
                    var keyStart = beforeQuote.LastIndexOf('"');
                    // keyStart is the key's closing quote. For {"valor":30,"descricao":"Mer it is
                    // the quote just after descricao.
                    if (keyStart > 0)
                    {
                        // Searching back from just before keyStart finds the key's opening quote.
                        // The text is cut there and trailing commas are trimmed, so the example
                        // above becomes {"valor":30.
                        var commaBeforeKey = beforeQuote.LastIndexOf('"', keyStart - 1);
                        // If the key's opening quote is missing, beforeQuote still ends with the
                        // colon and is used as is.
                        if (commaBeforeKey >= 0)
                            beforeQuote = beforeQuote.Substring(0, commaBeforeKey).TrimEnd().TrimEnd(',');
                    }
                }
                // The cut text replaces the input. When the first key itself was truncated, as in
                // {"valor, only "{" is left.
                trimmed = beforeQuote;
            }
        }

        // Recalculate depths after trimming
        bracketDepth = 0;
        // Second scan: depths are recounted because cutting the tail may have removed brackets or
        // braces counted in the first scan.
        braceDepth = 0;
        inString = false;
        // Uses the same escape and quote rules as the first scan; no trailing string is left after
        // the cut, so the counts cover the kept text only.
        for (int i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];
            if (c == '\\' && inString) { i++; continue; }
            if (c == '"') { inString = !inString; continue; }
            if (!inString)
            {
                if (c == '{') braceDepth++;
                else if (c == '}') braceDepth--;
                else if (c == '[') bracketDepth++;
                else if (c == ']') bracketDepth--;
            }
        }

        // Remove trailing comma
        trimmed = trimmed.TrimEnd();
        // Loops because several trailing commas, possibly separated by whitespace, are removed one
        // at a time.
        while (trimmed.EndsWith(","))
            trimmed = trimmed.Substring(0, trimmed.Length - 1).TrimEnd();

        // Close open brackets and braces
        var repair = new StringBuilder(trimmed);
        // Brackets are closed before braces, which fits replies whose open array sits inside the
        // open object.
        for (int i = 0; i < bracketDepth; i++)
            repair.Append(']');
        // For the earlier example, one open brace turns {"valor":30 into {"valor":30}, which
        // deserializes with only the amount set.
        for (int i = 0; i < braceDepth; i++)
            repair.Append('}');

        // The result is not validated here; the caller's second Deserialize decides whether the
        // repair worked.
        return repair.ToString();
    }
}
