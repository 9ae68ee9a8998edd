/*
 * Citation review of the project's research: documents whose findings need a look (a changed or
 * missing source, partial or unreviewed results), with each finding and its quotes.
 */
"use strict";
const CitationReview = {
  async load(box) {
    const { mk, base, word } = Casework;
    const review = await api(base("/research/citations/review"));
    box.replaceChildren(mk("h3", `Kontrola citácií: na kontrolu ${review.reviewCount}, čaká ${review.pendingCount}` +
      (review.truncated ? " (zobrazená je len časť)" : "")));
    if (!review.items.length) box.append(mk("p", "Všetky citácie rešeršu zodpovedajú zdrojom."));
    for (const item of review.items) {
      const part = mk("div", "", { className: "statement" });
      part.append(mk("strong", item.relativePath), ` — ${word(item.status)}`);
      for (const f of item.findings) {
        const quote = mk("blockquote", f.text);
        for (const q of f.quotes) quote.append(mk("div", `„${q}“`, { className: "source" }));
        quote.append(mk("div", f.factId ? `vlastný poznatok, revízia ${f.revision}` : word(f.kind), { className: "source" }));
        part.append(quote);
      }
      box.append(part);
    }
  }
};
