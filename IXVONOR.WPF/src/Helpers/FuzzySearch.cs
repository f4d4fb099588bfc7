using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>
    /// Çok kelimeli arama: sorgudaki her kelime, seçilen alanların birleşik metninde sırasından bağımsız
    /// olarak geçmelidir. Sonuçlar eşleşme kalitesine göre sıralanır.
    /// </summary>
    public static class FuzzySearch
    {
        public static List<T> Search<T>(this IEnumerable<T> source, string query, params Func<T, string>[] fieldSelectors)
        {
            // An empty or whitespace query returns all items in their original order.
            if (string.IsNullOrWhiteSpace(query)) return source.ToList();

            var tokens = query.ToLowerInvariant()
                .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) return source.ToList();

            // HER kelime alanların birleşik metninde geçmeli.
            var matched = new List<(T Item, int Score)>();
            foreach (var item in source)
            {
                var fields = fieldSelectors.Select(f => (f(item) ?? string.Empty).ToLowerInvariant()).ToList();
                string combined = string.Join(" ", fields);
                // Matching is plain substring matching on lowercased text; a token may span the
                // space that joins two fields.
                if (!tokens.All(token => combined.Contains(token))) continue;

                // Eşleşme kalitesi puanı: bir alanın BAŞINDA ya da bir kelimenin başında geçen token, kelime
                // ortasında geçen tokendan daha üstte sıralanır ("zey" → ZEYTİN önce, PATATES ZEYTİNYAĞI sonra).
                int score = 0;
                foreach (var token in tokens)
                {
                    // Each token adds 1, plus 5 for each field that starts with it and 3 for each
                    // later occurrence after a space. Example: "zey" against "zeytin" scores 1 + 5
                    // = 6.
                    score += 1;
                    foreach (var field in fields)
                    {
                        if (field.StartsWith(token)) score += 5;
                        int i = field.IndexOf(token, StringComparison.Ordinal);
                        // The loop starts past index 0 because a match at index 0 was already
                        // counted by StartsWith.
                        while (i > 0)
                        {
                            if (field[i - 1] == ' ') score += 3;
                            i = field.IndexOf(token, i + 1, StringComparison.Ordinal);
                        }
                    }
                }
                matched.Add((item, score));
            }
            // OrderByDescending is a stable sort, so items with equal scores keep their source
            // order.
            return matched.OrderByDescending(x => x.Score).Select(x => x.Item).ToList();
        }

        /// <summary>String koleksiyonu üzerinde arama için kısa aşırı yükleme.</summary>
        public static List<string> Search(IEnumerable<string> source, string query)
            => Search(source, query, s => s);
    }
}
