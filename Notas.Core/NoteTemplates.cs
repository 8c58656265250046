/*
 * Offers four note templates and builds the title and starting Markdown text for one of them,
 * stamped with the current date.
 */
namespace Notas.Core;

public static class NoteTemplates
{
    public static IReadOnlyList<NoteTemplate> All { get; } =
    [
        new("meeting", "Reunião"), new("study", "Estudo"), new("weekly", "Planejamento semanal"), new("daily", "Diário")
    ];

    /// <summary>
    /// Each id in All has a case here, and any other id throws ArgumentOutOfRangeException. The
    /// date is taken in local time and written as day/month/year with the pt-BR culture.
    /// </summary>
    public static (string Title, string Content) Create(string id, DateTimeOffset now)
    {
        var pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        var date = now.LocalDateTime.ToString("dd/MM/yyyy", pt);
        return id switch
        {
            "meeting" => ("Reunião · " + date, $"Data: {date}\nParticipantes: \n\n## Pauta\n\n- \n\n## Decisões\n\n- \n\n## Próximos passos\n\n- [ ] "),
            "study" => ("Estudo · " + date, $"Assunto: \nFonte: \n\n## Resumo\n\n\n## Conceitos importantes\n\n- \n\n## Dúvidas\n\n- "),
            "weekly" => ("Planejamento da semana · " + date, $"## Prioridades\n\n- [ ] \n\n## Compromissos\n\n- \n\n## Para lembrar\n\n- "),
            "daily" => ("Diário · " + date, $"## Hoje\n\n\n## Ideias\n\n\n## Amanhã\n\n- [ ] "),
            _ => throw new ArgumentOutOfRangeException(nameof(id), "Modelo de nota desconhecido.")
        };
    }
}
