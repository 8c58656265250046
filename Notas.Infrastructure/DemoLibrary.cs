/*
 * Fills an empty SqliteNoteStore with a fixed sample library: eight folders, then eight notes
 * whose fourth argument names one of those folder ids. Seeding runs only when GetNotesAsync(false)
 * returns an empty list, so calling it on every start leaves an already populated store untouched.
 * Folders are written before notes, and each save is awaited before the next begins, so this
 * method never has two writes in flight.
 */
using Notas.Core;

namespace Notas.Infrastructure;

public static class DemoLibrary
{
    public static async Task SeedAsync(SqliteNoteStore store)
    {
        // The guard checks notes only. Any non-empty result ends the method before a single folder
        // or note is written, so a second call after a full seed does nothing.
        if ((await store.GetNotesAsync(false)).Count > 0) return;
        // A folder whose third argument is non-null points at another folder's id (reunioes and
        // horta at trabalho, redes and ingles at estudos). Each referenced folder appears earlier
        // in the array, so it is saved first.
        foreach (var folder in new[]
        {
            new Folder("pessoal", "Pessoal", null),
            new Folder("trabalho", "Trabalho", null),
            new Folder("reunioes", "Reuniões", "trabalho"),
            new Folder("horta", "Projeto Horta", "trabalho"),
            new Folder("estudos", "Estudos", null),
            new Folder("redes", "Redes de computadores", "estudos"),
            new Folder("ingles", "Inglês", "estudos"),
            new Folder("casa", "Casa", null)
        })
        {
            await store.SaveFolderAsync(folder);
        }

        // One timestamp is captured and reused, so every note gets the same first date. The second
        // date is shifted back from it, for example compras gets now minus 2 minutes and pao now
        // minus 19 days, which gives a fixed relative spread.
        var now = DateTimeOffset.UtcNow;
        // The bodies are C# raw string literals, so the leading whitespace matching the closing
        // quotes is removed from every line, and the Markdown headings, checklists and code fence
        // reach the store unindented.
        var notes = new[]
        {
            new Note("semana", "Planejamento da semana", """
                Semana de 28 de setembro a 4 de outubro. Foco: fechar o relatório do trimestre e voltar a caminhar três vezes.

                ## Prioridades
                - [x] Enviar o relatório trimestral para a Marina
                - [ ] Revisar a proposta da horta comunitária
                - [ ] Marcar dentista (ligar antes das 18h)
                - [ ] Renovar a CNH até sexta

                ## Agenda
                1. **Segunda** — alinhamento com a equipe às 10h
                2. **Quarta** — aula de inglês às 19h
                3. **Sexta** — jantar na casa da Ana

                ## Para lembrar
                > Menos tarefas por dia, mais tarefas concluídas.

                Compras da semana estão na nota *Lista de compras*. Caminhar no parque às 7h, se não chover.
                """, "pessoal", now, now, true, true, null, ["planejamento"]),
            new Note("compras", "Lista de compras", """
                ## Mercado
                - [ ] Arroz integral (2 kg)
                - [ ] Feijão carioca
                - [ ] Café
                - [ ] Tomate, cebola e alho
                - [ ] Iogurte natural

                ## Farmácia
                - [ ] Protetor solar
                - [ ] Vitamina D

                Levar as sacolas retornáveis.
                """, "casa", now, now.AddMinutes(-2), false, true, null, ["compras"]),
            new Note("reuniao", "Registro de reunião — Projeto Horta", """
                Data: 28/09/2026 · Participantes: Marina, Rafael, Júlia e eu

                ## Pauta
                - Cadastro de voluntários
                - Orçamento das caixas de compostagem
                - Próximos passos

                ## Decisões
                Manter o cadastro simples e acessível.
                """, "reunioes", now, now.AddHours(-1), false, false, null, ["reunião"]),
            new Note("ideias", "Ideias para o app da horta", """
                Um aplicativo simples para organizar a horta comunitária do bairro, pensado para quem tem pouco tempo.

                ## O que ele precisa fazer
                - Mapa dos canteiros
                - Escala de voluntários
                - Registro das colheitas

                ```csharp
                var canteiro = new Canteiro("Tomates");
                ```
                """, "horta", now, now.AddDays(-1), true, false, null, ["ideias"]),
            new Note("redes-nota", "Anotações de estudo — Redes", """
                Capítulo 3 — Camada de transporte.

                ## TCP × UDP
                - **TCP:** orientado à conexão, garante entrega e ordem
                - **UDP:** menor latência, sem garantia de entrega
                """, "redes", now, now.AddDays(-3), false, false, null, ["estudo"]),
            new Note("livros", "Livros para ler até dezembro", """
                - [ ] Torto Arado — Itamar Vieira Junior
                - [ ] O Avesso da Pele — Jeferson Tenório
                - [ ] Quarto de Despejo — Carolina Maria de Jesus
                """, "pessoal", now, now.AddDays(-6), false, false, null, ["leitura"]),
            new Note("paraty", "Roteiro — fim de semana em Paraty", """
                ## Sábado
                Centro histórico pela manhã
                Passeio de barco às 13h

                ## Domingo
                Trilha até a Praia do Sono
                Voltar antes das 17h.
                """, "pessoal", now, now.AddDays(-13), false, false, null, null),
            new Note("pao", "Pão de fermentação natural", """
                ## Ingredientes
                - 500 g de farinha de trigo
                - 350 ml de água
                - 100 g de levain ativo
                - 10 g de sal

                ## Tempos
                Autólise: 1 hora
                """, "casa", now, now.AddDays(-19), true, false, null, null)
        };

        // Notes are saved in array order only after all folders exist, each awaited before the
        // next.
        foreach (var note in notes)
        {
            await store.SaveAsync(note);
        }
    }
}
