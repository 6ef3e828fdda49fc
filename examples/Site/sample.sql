/* Sample pages of the example site (isql-fb, after DravaTor/Database/dravator.sql); plain
   text lines end in CR LF, as the forms save them. */
INSERT INTO ng_webovastranka (id, pid, ng_aktivni, ng_jazyk, ng_webovastranka, ng_titulek, ng_identifikator, ng_typ, ng_prostytext, ng_popis, ng_poradi)
  VALUES (1, 0, 'x', 'en', 'Home', 'Welcome', 'Default.aspx', 'Prostý text', '== Welcome ==' || ASCII_CHAR(13) || ASCII_CHAR(10) || 'Read about [[Contact our team]] or the [[Anchor:news]] news.', 'The example site', 1);
INSERT INTO ng_webovastranka (id, pid, ng_aktivni, ng_jazyk, ng_webovastranka, ng_titulek, ng_identifikator, ng_typ, ng_prostytext, ng_poradi)
  VALUES (2, 0, 'x', 'en', 'Contact', 'Contact us', 'Contact', 'Prostý text', 'Write to [[info@example.com]].', 2);
INSERT INTO ng_webovastranka (id, pid, ng_aktivni, ng_jazyk, ng_webovastranka, ng_titulek, ng_identifikator, ng_typ, ng_prostytext, ng_poradi)
  VALUES (3, 2, 'x', 'en', 'Team', 'Our team', 'Team', 'Prostý text', '* Alice' || ASCII_CHAR(13) || ASCII_CHAR(10) || '* Bob', 3);
SET GENERATOR ng_webovastranka_GEN TO 3;
COMMIT;
