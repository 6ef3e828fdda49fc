/* DravaTor database for Firebird 3 (isql-fb). The system tables are written as DbStructure.A()
   in src/DbName.cs defines them, the form tables as DbForm.Create(maxgen, maxgen2) makes them.
   Column names that Firebird reserves carry the "__" suffix that DbName.FbCommand adds. */
SET SQL DIALECT 3;

CREATE GENERATOR scompanies_GEN;
CREATE TABLE scompanies (id int NOT NULL PRIMARY KEY, sortid int DEFAULT NULL, name varchar(250) DEFAULT NULL, catalog varchar(250) DEFAULT NULL, url varchar(250) DEFAULT NULL, restartpassword varchar(250) DEFAULT NULL, templatespassword varchar(250) DEFAULT NULL, synchro varchar(5) DEFAULT NULL, synchropassword varchar(250) DEFAULT NULL, navigator int DEFAULT NULL, elearning int DEFAULT NULL, enablestat varchar(5) DEFAULT NULL, autoreporting varchar(5) DEFAULT NULL, email varchar(250) DEFAULT NULL, smtp varchar(250) DEFAULT NULL, smtpauthentication varchar(5) DEFAULT NULL, smtpauthenticationtype int DEFAULT NULL, smtpaccount varchar(250) DEFAULT NULL, smtppassword varchar(250) DEFAULT NULL, active__ varchar(5) DEFAULT NULL, lastrestart timestamp DEFAULT NULL);

CREATE GENERATOR susers_rights_GEN;
CREATE TABLE susers_rights (id int NOT NULL PRIMARY KEY, userid int DEFAULT NULL, groupid int DEFAULT NULL);

CREATE GENERATOR stables_GEN;
CREATE TABLE stables (id int NOT NULL PRIMARY KEY, system varchar(5) DEFAULT NULL, sortid int DEFAULT NULL, app int DEFAULT NULL, name varchar(250) DEFAULT NULL, dbname varchar(50) DEFAULT NULL, indexpid int DEFAULT NULL, denyhistory varchar(5) DEFAULT NULL, javascript varchar(50) DEFAULT NULL, javascript_back varchar(50) DEFAULT NULL, newrecord varchar(5) DEFAULT NULL, nrtype int DEFAULT NULL, nrtext varchar(250) DEFAULT NULL, saveonly varchar(5) DEFAULT NULL, hidesave varchar(5) DEFAULT NULL, hidedelete varchar(5) DEFAULT NULL, hideback varchar(5) DEFAULT NULL, useview varchar(5) DEFAULT NULL, allowdelete varchar(5) DEFAULT NULL, denyonafterload varchar(5) DEFAULT NULL, denyonbeforesave varchar(5) DEFAULT NULL, denyonaftersave varchar(5) DEFAULT NULL, denyonbeforeopen varchar(5) DEFAULT NULL, denyonbeforedelete varchar(5) DEFAULT NULL, denyonafterdelete varchar(5) DEFAULT NULL, disablejavascript varchar(5) DEFAULT NULL, javascript_delete varchar(250) DEFAULT NULL);

CREATE GENERATOR stables_lock_GEN;
CREATE TABLE stables_lock (id int NOT NULL PRIMARY KEY, form int DEFAULT NULL, lock varchar(5) DEFAULT NULL, date__ timestamp DEFAULT NULL, loginname varchar(250) DEFAULT NULL);
/* One lock row a form: DbLock.IsLocked of two users at once cannot both insert it. */
CREATE UNIQUE INDEX stables_lock_form ON stables_lock (form);

CREATE GENERATOR stables_rights_modify_GEN;
CREATE TABLE stables_rights_modify (id int NOT NULL PRIMARY KEY, form int DEFAULT NULL, groupid int DEFAULT NULL, userid int DEFAULT NULL);

CREATE GENERATOR slinkedservers_GEN;
CREATE TABLE slinkedservers (id int NOT NULL PRIMARY KEY, name varchar(250) DEFAULT NULL, url varchar(250) DEFAULT NULL, intraneturl varchar(250) DEFAULT NULL, password__ varchar(250) DEFAULT NULL, language varchar(10) DEFAULT NULL);

CREATE GENERATOR slinks_GEN;
CREATE TABLE slinks (id int NOT NULL PRIMARY KEY, lserver int DEFAULT NULL, sortid int DEFAULT NULL, form int DEFAULT NULL, lform int DEFAULT NULL, lformdbname varchar(250) DEFAULT NULL);

CREATE GENERATOR scolumns_GEN;
CREATE TABLE scolumns (id int NOT NULL PRIMARY KEY, system varchar(5) DEFAULT NULL, sortid int DEFAULT NULL, form int DEFAULT NULL, name varchar(250) DEFAULT NULL, name2 varchar(250) DEFAULT NULL, dbname varchar(50) DEFAULT NULL, type__ varchar(50) DEFAULT NULL, validation varchar(50) DEFAULT NULL, symbol varchar(50) DEFAULT NULL, alignment int DEFAULT NULL, indexcolumn varchar(5) DEFAULT NULL, indexcolumns varchar(250) DEFAULT NULL, values_type varchar(50) DEFAULT NULL, val blob sub_type 1 DEFAULT NULL, valuesquery int DEFAULT NULL, default_type varchar(50) DEFAULT NULL, def varchar(250) DEFAULT NULL, default_useever varchar(5) DEFAULT NULL, query int DEFAULT NULL, extendedmax1 int DEFAULT NULL, minindex varchar(250) DEFAULT NULL, checked varchar(5) DEFAULT NULL, snaptoprevious varchar(5) DEFAULT NULL, width int DEFAULT NULL, width2 int DEFAULT NULL, width3 int DEFAULT NULL, height int DEFAULT NULL, maxlength int DEFAULT NULL, rows__ int DEFAULT NULL, rnd int DEFAULT NULL, visible varchar(5) DEFAULT NULL, hidden varchar(5) DEFAULT NULL, requiredfield varchar(5) DEFAULT NULL, readonly varchar(5) DEFAULT NULL, comment varchar(5) DEFAULT NULL, hidefooter varchar(5) DEFAULT NULL, colorpicker varchar(5) DEFAULT NULL, time__ varchar(5) DEFAULT NULL, buttonnow varchar(5) DEFAULT NULL, dayprefix varchar(5) DEFAULT NULL, onblur varchar(250) DEFAULT NULL, onchange varchar(250) DEFAULT NULL, onclick varchar(250) DEFAULT NULL, onfocus varchar(250) DEFAULT NULL, help_type varchar(10) DEFAULT NULL, help_text blob sub_type 1 DEFAULT NULL, helpquery int DEFAULT NULL, button_title varchar(50) DEFAULT NULL, button_onclick varchar(250) DEFAULT NULL, button_width int DEFAULT NULL, showfilter varchar(5) DEFAULT NULL, filterquery int DEFAULT NULL, multipleassignment varchar(5) DEFAULT NULL, allowchanges varchar(5) DEFAULT NULL, filterrpp int DEFAULT NULL, filtergroup int DEFAULT NULL, printtemplate varchar(250) DEFAULT NULL, editmode varchar(5) DEFAULT NULL, pickertooltip varchar(250) DEFAULT NULL, pickerrpp int DEFAULT NULL, pickernr varchar(5) DEFAULT NULL, pickerer varchar(5) DEFAULT NULL, pickeraddvalue varchar(5) DEFAULT NULL, texttype int DEFAULT NULL, deactivatesearch varchar(5) DEFAULT NULL, gotoviewpage int DEFAULT NULL, alternatecolor varchar(5) DEFAULT NULL, byvalues varchar(5) DEFAULT NULL, copyrows varchar(5) DEFAULT NULL, sheet int DEFAULT NULL, sheets varchar(5) DEFAULT NULL, excelimport varchar(5) DEFAULT NULL, runscript varchar(5) DEFAULT NULL, pdf varchar(5) DEFAULT NULL, showfilters varchar(5) DEFAULT NULL, usefilteratonce varchar(5) DEFAULT NULL, showgrid varchar(5) DEFAULT NULL, showdetails varchar(5) DEFAULT NULL, showtooltip varchar(5) DEFAULT NULL, showuppertoolbar varchar(5) DEFAULT NULL, showfooter varchar(5) DEFAULT NULL);

CREATE GENERATOR slinkedcolumns_GEN;
CREATE TABLE slinkedcolumns (id int NOT NULL PRIMARY KEY, link int DEFAULT NULL, columnid int DEFAULT NULL, linkedcolumn int DEFAULT NULL, linkedcolumn_dbname varchar(250) DEFAULT NULL);

CREATE GENERATOR sfiles_GEN;
CREATE TABLE sfiles (id int NOT NULL PRIMARY KEY, filename varchar(250) DEFAULT NULL, type__ varchar(100) DEFAULT NULL);

CREATE GENERATOR ssynchronization_GEN;
CREATE TABLE ssynchronization (id int NOT NULL PRIMARY KEY, groupid int DEFAULT NULL, link int DEFAULT NULL, form int DEFAULT NULL, beforeid int DEFAULT NULL, currentid int DEFAULT NULL, finalid int DEFAULT NULL, currentpform int DEFAULT NULL, currentpid int DEFAULT NULL, owner int DEFAULT NULL, userid int DEFAULT NULL, loginname varchar(250) DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL, saved varchar(5) DEFAULT NULL, size__ double precision DEFAULT NULL, emails blob sub_type 1 DEFAULT NULL, comment varchar(250) DEFAULT NULL, temp int DEFAULT NULL);

CREATE GENERATOR sngscript_processing_GEN;
CREATE TABLE sngscript_processing (id int NOT NULL PRIMARY KEY, form int DEFAULT NULL, action__ int DEFAULT NULL, processing varchar(5) DEFAULT NULL);

CREATE GENERATOR scolumns_conditions_GEN;
CREATE TABLE scolumns_conditions (id int NOT NULL PRIMARY KEY, conditioncolumn int DEFAULT NULL, brackets_a int DEFAULT NULL, columnid int DEFAULT NULL, operator int DEFAULT NULL, comparecolumn int DEFAULT NULL, value__ varchar(250) DEFAULT NULL, inquery int DEFAULT NULL, brackets_b int DEFAULT NULL, andor int DEFAULT NULL);

CREATE GENERATOR ssynchronization_ids_GEN;
CREATE TABLE ssynchronization_ids (id int NOT NULL PRIMARY KEY, form int DEFAULT NULL, fromid int DEFAULT NULL, toid int DEFAULT NULL);

CREATE GENERATOR ssynchronization_ids2_GEN;
CREATE TABLE ssynchronization_ids2 (id int NOT NULL PRIMARY KEY, form int DEFAULT NULL, finalid int DEFAULT NULL, id2 int DEFAULT NULL);

CREATE GENERATOR susers_vfc_GEN;
CREATE TABLE susers_vfc (id int NOT NULL PRIMARY KEY, userid int DEFAULT NULL, query int DEFAULT NULL, history int DEFAULT NULL, sortid int DEFAULT NULL, type__ int DEFAULT NULL, columnid int DEFAULT NULL, selectedvalue varchar(250) DEFAULT NULL, selectedvalue_mobile varchar(250) DEFAULT NULL, search varchar(5) DEFAULT NULL, selectedpage int DEFAULT NULL, selectedfrom int DEFAULT NULL, selectedrank int DEFAULT NULL);

/* The forms of users, user groups and holidays. */
CREATE GENERATOR susers_GEN;
CREATE TABLE susers (id int NOT NULL PRIMARY KEY, system varchar(10) DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid int DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL, account varchar(250) DEFAULT NULL, loginname varchar(250) DEFAULT NULL, password__ varchar(250) DEFAULT NULL, fullname varchar(250) DEFAULT NULL, lng varchar(10) DEFAULT NULL, email varchar(250) DEFAULT NULL, synchro varchar(5) DEFAULT NULL);
CREATE GENERATOR susers_history_GEN;
CREATE TABLE susers_history (id int NOT NULL PRIMARY KEY, date__ timestamp, userid varchar(50) DEFAULT NULL, changedid int DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid2 int DEFAULT NULL, created varchar(1) DEFAULT NULL, deleted varchar(1) DEFAULT NULL, account varchar(250) DEFAULT NULL, loginname varchar(250) DEFAULT NULL, password__ varchar(250) DEFAULT NULL, fullname varchar(250) DEFAULT NULL, lng varchar(10) DEFAULT NULL, email varchar(250) DEFAULT NULL, synchro varchar(5) DEFAULT NULL);
CREATE INDEX H2_chid ON susers_history (changedid);
CREATE GENERATOR susergroups_GEN;
CREATE TABLE susergroups (id int NOT NULL PRIMARY KEY, system varchar(10) DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid int DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL, name varchar(250) DEFAULT NULL);
CREATE GENERATOR susergroups_history_GEN;
CREATE TABLE susergroups_history (id int NOT NULL PRIMARY KEY, date__ timestamp, userid varchar(50) DEFAULT NULL, changedid int DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid2 int DEFAULT NULL, created varchar(1) DEFAULT NULL, deleted varchar(1) DEFAULT NULL, name varchar(250) DEFAULT NULL);
CREATE INDEX H3_chid ON susergroups_history (changedid);
CREATE GENERATOR sholiday_GEN;
CREATE TABLE sholiday (id int NOT NULL PRIMARY KEY, system varchar(10) DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid int DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL, name varchar(250) DEFAULT NULL, date_ timestamp DEFAULT NULL, partday varchar(5) DEFAULT NULL);
CREATE GENERATOR sholiday_history_GEN;
CREATE TABLE sholiday_history (id int NOT NULL PRIMARY KEY, date__ timestamp, userid varchar(50) DEFAULT NULL, changedid int DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid2 int DEFAULT NULL, created varchar(1) DEFAULT NULL, deleted varchar(1) DEFAULT NULL, name varchar(250) DEFAULT NULL, date_ timestamp DEFAULT NULL, partday varchar(5) DEFAULT NULL);
CREATE INDEX H4_chid ON sholiday_history (changedid);

/* Database functions that the AutoSum conditions call (Data.cs): Varchar2Int turns time text
   "h:mm" into minutes, JoinText counts the tab-separated items found in a ';'-separated list. */
SET TERM ^ ;
CREATE FUNCTION Varchar2Int (val varchar(50)) RETURNS int AS
DECLARE p int;
DECLARE sgn int = 1;
BEGIN
  val = TRIM(val);
  IF (val IS NULL OR val = '') THEN RETURN NULL;
  IF (val STARTING WITH '-') THEN BEGIN sgn = -1; val = SUBSTRING(val FROM 2); END
  p = POSITION(':' IN val);
  IF (p = 0) THEN RETURN sgn * CAST(val AS int) * 60;
  RETURN sgn * (CAST(SUBSTRING(val FROM 1 FOR p - 1) AS int) * 60 + CAST(SUBSTRING(val FROM p + 1) AS int));
END^
CREATE FUNCTION JoinText (list blob sub_type 1, items varchar(8000)) RETURNS int AS
DECLARE n int = 0;
DECLARE p int;
DECLARE item varchar(8000);
BEGIN
  list = ';' || REPLACE(list, '; ', ';') || ';';
  items = items || ASCII_CHAR(9);
  WHILE (CHAR_LENGTH(items) > 0) DO
  BEGIN
    p = POSITION(ASCII_CHAR(9) IN items);
    item = TRIM(SUBSTRING(items FROM 1 FOR p - 1));
    items = SUBSTRING(items FROM p + 1);
    IF (item <> '' AND POSITION(';' || item || ';' IN list) > 0) THEN n = n + 1;
  END
  RETURN n;
END^
SET TERM ; ^

/* The web site's forms (Web/: pages, settings, visit log, searches, attachments, maps, customers,
   basket, activities), with Config.Web_DatabaseTableIndex empty. */
CREATE GENERATOR ng_webovastranka_GEN;
CREATE TABLE ng_webovastranka (id int NOT NULL PRIMARY KEY, system varchar(10) DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid int DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL, ng_systemova varchar(5) DEFAULT NULL, ng_aktivni varchar(5) DEFAULT NULL, ng_jazyk varchar(10) DEFAULT NULL, ng_webovastranka varchar(250) DEFAULT NULL, ng_titulek varchar(250) DEFAULT NULL, ng_identifikator varchar(250) DEFAULT NULL, ng_typ varchar(250) DEFAULT NULL, ng_formatovanytext blob sub_type 1 DEFAULT NULL, ng_prostytext blob sub_type 1 DEFAULT NULL, ng_popis varchar(250) DEFAULT NULL, ng_klicovaslova varchar(250) DEFAULT NULL, ng_poradi int DEFAULT NULL);
CREATE GENERATOR ng_webovastranka_history_GEN;
CREATE TABLE ng_webovastranka_history (id int NOT NULL PRIMARY KEY, date__ timestamp, userid varchar(50) DEFAULT NULL, changedid int DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid2 int DEFAULT NULL, created varchar(1) DEFAULT NULL, deleted varchar(1) DEFAULT NULL, ng_systemova varchar(5) DEFAULT NULL, ng_aktivni varchar(5) DEFAULT NULL, ng_jazyk varchar(10) DEFAULT NULL, ng_webovastranka varchar(250) DEFAULT NULL, ng_titulek varchar(250) DEFAULT NULL, ng_identifikator varchar(250) DEFAULT NULL, ng_typ varchar(250) DEFAULT NULL, ng_formatovanytext blob sub_type 1 DEFAULT NULL, ng_prostytext blob sub_type 1 DEFAULT NULL, ng_popis varchar(250) DEFAULT NULL, ng_klicovaslova varchar(250) DEFAULT NULL, ng_poradi int DEFAULT NULL);
CREATE INDEX H10_chid ON ng_webovastranka_history (changedid);
CREATE GENERATOR ng_nastaveniwebu_GEN;
CREATE TABLE ng_nastaveniwebu (id int NOT NULL PRIMARY KEY, system varchar(10) DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid int DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL, ng_nazev varchar(250) DEFAULT NULL);
CREATE GENERATOR ng_nastaveniwebu_history_GEN;
CREATE TABLE ng_nastaveniwebu_history (id int NOT NULL PRIMARY KEY, date__ timestamp, userid varchar(50) DEFAULT NULL, changedid int DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid2 int DEFAULT NULL, created varchar(1) DEFAULT NULL, deleted varchar(1) DEFAULT NULL, ng_nazev varchar(250) DEFAULT NULL);
CREATE INDEX H11_chid ON ng_nastaveniwebu_history (changedid);
CREATE GENERATOR ng_navsteva_GEN;
CREATE TABLE ng_navsteva (id int NOT NULL PRIMARY KEY, system varchar(10) DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid int DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL, ng_jazyk varchar(10) DEFAULT NULL, ng_datum timestamp DEFAULT NULL, ng_ip varchar(50) DEFAULT NULL, ng_navstiveno int DEFAULT NULL, ng_email varchar(250) DEFAULT NULL, ng_referer varchar(250) DEFAULT NULL);
CREATE GENERATOR ng_navsteva_history_GEN;
CREATE TABLE ng_navsteva_history (id int NOT NULL PRIMARY KEY, date__ timestamp, userid varchar(50) DEFAULT NULL, changedid int DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid2 int DEFAULT NULL, created varchar(1) DEFAULT NULL, deleted varchar(1) DEFAULT NULL, ng_jazyk varchar(10) DEFAULT NULL, ng_datum timestamp DEFAULT NULL, ng_ip varchar(50) DEFAULT NULL, ng_navstiveno int DEFAULT NULL, ng_email varchar(250) DEFAULT NULL, ng_referer varchar(250) DEFAULT NULL);
CREATE INDEX H12_chid ON ng_navsteva_history (changedid);
CREATE GENERATOR ng_navststranka_GEN;
CREATE TABLE ng_navststranka (id int NOT NULL PRIMARY KEY, system varchar(10) DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid int DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL, ng_jazyk varchar(10) DEFAULT NULL, ng_datum timestamp DEFAULT NULL, ng_ip varchar(50) DEFAULT NULL, ng_webovastranka varchar(250) DEFAULT NULL, ng_email varchar(250) DEFAULT NULL);
CREATE GENERATOR ng_navststranka_history_GEN;
CREATE TABLE ng_navststranka_history (id int NOT NULL PRIMARY KEY, date__ timestamp, userid varchar(50) DEFAULT NULL, changedid int DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid2 int DEFAULT NULL, created varchar(1) DEFAULT NULL, deleted varchar(1) DEFAULT NULL, ng_jazyk varchar(10) DEFAULT NULL, ng_datum timestamp DEFAULT NULL, ng_ip varchar(50) DEFAULT NULL, ng_webovastranka varchar(250) DEFAULT NULL, ng_email varchar(250) DEFAULT NULL);
CREATE INDEX H13_chid ON ng_navststranka_history (changedid);
CREATE GENERATOR ng_hledanyvyraz_GEN;
CREATE TABLE ng_hledanyvyraz (id int NOT NULL PRIMARY KEY, system varchar(10) DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid int DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL, ng_jazyk varchar(10) DEFAULT NULL, ng_datum timestamp DEFAULT NULL, ng_ip varchar(50) DEFAULT NULL, ng_hledanyvyraz varchar(100) DEFAULT NULL, ng_nalezeno int DEFAULT NULL, ng_email varchar(250) DEFAULT NULL);
CREATE GENERATOR ng_hledanyvyraz_history_GEN;
CREATE TABLE ng_hledanyvyraz_history (id int NOT NULL PRIMARY KEY, date__ timestamp, userid varchar(50) DEFAULT NULL, changedid int DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid2 int DEFAULT NULL, created varchar(1) DEFAULT NULL, deleted varchar(1) DEFAULT NULL, ng_jazyk varchar(10) DEFAULT NULL, ng_datum timestamp DEFAULT NULL, ng_ip varchar(50) DEFAULT NULL, ng_hledanyvyraz varchar(100) DEFAULT NULL, ng_nalezeno int DEFAULT NULL, ng_email varchar(250) DEFAULT NULL);
CREATE INDEX H14_chid ON ng_hledanyvyraz_history (changedid);
CREATE GENERATOR ng_prilohawebu_GEN;
CREATE TABLE ng_prilohawebu (id int NOT NULL PRIMARY KEY, system varchar(10) DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid int DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL, ng_titulek varchar(250) DEFAULT NULL, ng_priloha int DEFAULT NULL, ng_detail int DEFAULT NULL, ng_zarovnani varchar(250) DEFAULT NULL, ng_sirka int DEFAULT NULL, ng_vyska int DEFAULT NULL, ng_nahore int DEFAULT NULL, ng_dole int DEFAULT NULL, ng_vlevo int DEFAULT NULL, ng_vpravo int DEFAULT NULL);
CREATE GENERATOR ng_prilohawebu_history_GEN;
CREATE TABLE ng_prilohawebu_history (id int NOT NULL PRIMARY KEY, date__ timestamp, userid varchar(50) DEFAULT NULL, changedid int DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid2 int DEFAULT NULL, created varchar(1) DEFAULT NULL, deleted varchar(1) DEFAULT NULL, ng_titulek varchar(250) DEFAULT NULL, ng_priloha int DEFAULT NULL, ng_detail int DEFAULT NULL, ng_zarovnani varchar(250) DEFAULT NULL, ng_sirka int DEFAULT NULL, ng_vyska int DEFAULT NULL, ng_nahore int DEFAULT NULL, ng_dole int DEFAULT NULL, ng_vlevo int DEFAULT NULL, ng_vpravo int DEFAULT NULL);
CREATE INDEX H15_chid ON ng_prilohawebu_history (changedid);
CREATE GENERATOR ng_mapa_GEN;
CREATE TABLE ng_mapa (id int NOT NULL PRIMARY KEY, system varchar(10) DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid int DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL, ng_mapovypodklad int DEFAULT NULL);
CREATE GENERATOR ng_mapa_history_GEN;
CREATE TABLE ng_mapa_history (id int NOT NULL PRIMARY KEY, date__ timestamp, userid varchar(50) DEFAULT NULL, changedid int DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid2 int DEFAULT NULL, created varchar(1) DEFAULT NULL, deleted varchar(1) DEFAULT NULL, ng_mapovypodklad int DEFAULT NULL);
CREATE INDEX H16_chid ON ng_mapa_history (changedid);
CREATE GENERATOR ng_mapovypodklad_GEN;
CREATE TABLE ng_mapovypodklad (id int NOT NULL PRIMARY KEY, system varchar(10) DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid int DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL, ng_mapa int DEFAULT NULL, ng_nejsevernejsibod0 double precision DEFAULT NULL, ng_nejjiznejsibod0 double precision DEFAULT NULL, ng_nejzapadnejsibod0 double precision DEFAULT NULL, ng_nejvychodnejsibod0 double precision DEFAULT NULL);
CREATE GENERATOR ng_mapovypodklad_history_GEN;
CREATE TABLE ng_mapovypodklad_history (id int NOT NULL PRIMARY KEY, date__ timestamp, userid varchar(50) DEFAULT NULL, changedid int DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid2 int DEFAULT NULL, created varchar(1) DEFAULT NULL, deleted varchar(1) DEFAULT NULL, ng_mapa int DEFAULT NULL, ng_nejsevernejsibod0 double precision DEFAULT NULL, ng_nejjiznejsibod0 double precision DEFAULT NULL, ng_nejzapadnejsibod0 double precision DEFAULT NULL, ng_nejvychodnejsibod0 double precision DEFAULT NULL);
CREATE INDEX H17_chid ON ng_mapovypodklad_history (changedid);
CREATE GENERATOR ng_mistonamape_GEN;
CREATE TABLE ng_mistonamape (id int NOT NULL PRIMARY KEY, system varchar(10) DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid int DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL, ng_mapa int DEFAULT NULL, ng_mistonamape varchar(250) DEFAULT NULL, ng_url varchar(250) DEFAULT NULL, ng_obrazek int DEFAULT NULL, ng_zemepisnasirka0 double precision DEFAULT NULL, ng_zemepisnadelka0 double precision DEFAULT NULL);
CREATE GENERATOR ng_mistonamape_history_GEN;
CREATE TABLE ng_mistonamape_history (id int NOT NULL PRIMARY KEY, date__ timestamp, userid varchar(50) DEFAULT NULL, changedid int DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid2 int DEFAULT NULL, created varchar(1) DEFAULT NULL, deleted varchar(1) DEFAULT NULL, ng_mapa int DEFAULT NULL, ng_mistonamape varchar(250) DEFAULT NULL, ng_url varchar(250) DEFAULT NULL, ng_obrazek int DEFAULT NULL, ng_zemepisnasirka0 double precision DEFAULT NULL, ng_zemepisnadelka0 double precision DEFAULT NULL);
CREATE INDEX H18_chid ON ng_mistonamape_history (changedid);
CREATE GENERATOR ng_obmistanamape_GEN;
CREATE TABLE ng_obmistanamape (id int NOT NULL PRIMARY KEY, system varchar(10) DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid int DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL, ng_obrazek int DEFAULT NULL, ng_stred varchar(250) DEFAULT NULL, ng_posunstredunaosex int DEFAULT NULL, ng_posunstredunaosey int DEFAULT NULL);
CREATE GENERATOR ng_obmistanamape_history_GEN;
CREATE TABLE ng_obmistanamape_history (id int NOT NULL PRIMARY KEY, date__ timestamp, userid varchar(50) DEFAULT NULL, changedid int DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid2 int DEFAULT NULL, created varchar(1) DEFAULT NULL, deleted varchar(1) DEFAULT NULL, ng_obrazek int DEFAULT NULL, ng_stred varchar(250) DEFAULT NULL, ng_posunstredunaosex int DEFAULT NULL, ng_posunstredunaosey int DEFAULT NULL);
CREATE INDEX H19_chid ON ng_obmistanamape_history (changedid);
CREATE GENERATOR ng_regnavstevnik_GEN;
CREATE TABLE ng_regnavstevnik (id int NOT NULL PRIMARY KEY, system varchar(10) DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid int DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL, ng_uzivatelskejmeno varchar(250) DEFAULT NULL, ng_heslo varchar(250) DEFAULT NULL, ng_email varchar(250) DEFAULT NULL, ng_jazyk varchar(10) DEFAULT NULL, ng_datum timestamp DEFAULT NULL, ng_ip varchar(50) DEFAULT NULL, ng_titul varchar(250) DEFAULT NULL, ng_jmeno varchar(250) DEFAULT NULL, ng_prijmeni varchar(250) DEFAULT NULL, ng_firma varchar(250) DEFAULT NULL, ng_ic varchar(250) DEFAULT NULL, ng_dic varchar(250) DEFAULT NULL, ng_ulice varchar(250) DEFAULT NULL, ng_mesto varchar(250) DEFAULT NULL, ng_psc varchar(250) DEFAULT NULL, ng_zeme varchar(250) DEFAULT NULL, ng_ulice0 varchar(250) DEFAULT NULL, ng_mesto0 varchar(250) DEFAULT NULL, ng_psc0 varchar(250) DEFAULT NULL, ng_zeme0 varchar(250) DEFAULT NULL, ng_telefon varchar(250) DEFAULT NULL, ng_fax varchar(250) DEFAULT NULL);
CREATE GENERATOR ng_regnavstevnik_history_GEN;
CREATE TABLE ng_regnavstevnik_history (id int NOT NULL PRIMARY KEY, date__ timestamp, userid varchar(50) DEFAULT NULL, changedid int DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid2 int DEFAULT NULL, created varchar(1) DEFAULT NULL, deleted varchar(1) DEFAULT NULL, ng_uzivatelskejmeno varchar(250) DEFAULT NULL, ng_heslo varchar(250) DEFAULT NULL, ng_email varchar(250) DEFAULT NULL, ng_jazyk varchar(10) DEFAULT NULL, ng_datum timestamp DEFAULT NULL, ng_ip varchar(50) DEFAULT NULL, ng_titul varchar(250) DEFAULT NULL, ng_jmeno varchar(250) DEFAULT NULL, ng_prijmeni varchar(250) DEFAULT NULL, ng_firma varchar(250) DEFAULT NULL, ng_ic varchar(250) DEFAULT NULL, ng_dic varchar(250) DEFAULT NULL, ng_ulice varchar(250) DEFAULT NULL, ng_mesto varchar(250) DEFAULT NULL, ng_psc varchar(250) DEFAULT NULL, ng_zeme varchar(250) DEFAULT NULL, ng_ulice0 varchar(250) DEFAULT NULL, ng_mesto0 varchar(250) DEFAULT NULL, ng_psc0 varchar(250) DEFAULT NULL, ng_zeme0 varchar(250) DEFAULT NULL, ng_telefon varchar(250) DEFAULT NULL, ng_fax varchar(250) DEFAULT NULL);
CREATE INDEX H20_chid ON ng_regnavstevnik_history (changedid);
CREATE GENERATOR ng_nakupnikosik_GEN;
CREATE TABLE ng_nakupnikosik (id int NOT NULL PRIMARY KEY, system varchar(10) DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid int DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL, ng_produkt int DEFAULT NULL, ng_mnozstvi double precision DEFAULT NULL);
CREATE GENERATOR ng_nakupnikosik_history_GEN;
CREATE TABLE ng_nakupnikosik_history (id int NOT NULL PRIMARY KEY, date__ timestamp, userid varchar(50) DEFAULT NULL, changedid int DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid2 int DEFAULT NULL, created varchar(1) DEFAULT NULL, deleted varchar(1) DEFAULT NULL, ng_produkt int DEFAULT NULL, ng_mnozstvi double precision DEFAULT NULL);
CREATE INDEX H21_chid ON ng_nakupnikosik_history (changedid);
CREATE GENERATOR ng_aktivitawebu_GEN;
CREATE TABLE ng_aktivitawebu (id int NOT NULL PRIMARY KEY, system varchar(10) DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid int DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL, ng_datum timestamp DEFAULT NULL, ng_typaktivity varchar(250) DEFAULT NULL, ng_popis blob sub_type 1 DEFAULT NULL);
CREATE GENERATOR ng_aktivitawebu_history_GEN;
CREATE TABLE ng_aktivitawebu_history (id int NOT NULL PRIMARY KEY, date__ timestamp, userid varchar(50) DEFAULT NULL, changedid int DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid2 int DEFAULT NULL, created varchar(1) DEFAULT NULL, deleted varchar(1) DEFAULT NULL, ng_datum timestamp DEFAULT NULL, ng_typaktivity varchar(250) DEFAULT NULL, ng_popis blob sub_type 1 DEFAULT NULL);
CREATE INDEX H22_chid ON ng_aktivitawebu_history (changedid);

/* Form ng_todo (form 1), with the two records that DravaTorWrapper may change. */
CREATE GENERATOR ng_todo_GEN;
SET GENERATOR ng_todo_GEN TO 16000;
CREATE TABLE ng_todo (id int NOT NULL PRIMARY KEY, system varchar(10) DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid int DEFAULT NULL, id2 int DEFAULT NULL, pid2 int DEFAULT NULL, ng_title varchar(250) DEFAULT NULL, ng_state varchar(250) DEFAULT NULL, ng_modifiedby varchar(250) DEFAULT NULL, ng_description blob sub_type 1 DEFAULT NULL);
CREATE GENERATOR ng_todo_history_GEN;
CREATE TABLE ng_todo_history (id int NOT NULL PRIMARY KEY, date__ timestamp, userid varchar(50) DEFAULT NULL, changedid int DEFAULT NULL, pform int DEFAULT NULL, pid int DEFAULT NULL, userid2 int DEFAULT NULL, created varchar(1) DEFAULT NULL, deleted varchar(1) DEFAULT NULL, ng_title varchar(250) DEFAULT NULL, ng_state varchar(250) DEFAULT NULL, ng_modifiedby varchar(250) DEFAULT NULL, ng_description blob sub_type 1 DEFAULT NULL);
CREATE INDEX H1_chid ON ng_todo_history (changedid);

INSERT INTO scompanies (id, name, synchro) VALUES (1, 'DravaTor', 'False');
SET GENERATOR scompanies_GEN TO 1;
INSERT INTO stables (id, system, name, dbname, denyhistory) VALUES (1, 'False', 'Todo', 'ng_todo', 'False');
INSERT INTO stables (id, system, name, dbname, denyhistory) VALUES (2, 'True', 'Users', 'susers', 'False');
INSERT INTO stables (id, system, name, dbname, denyhistory) VALUES (3, 'True', 'User groups', 'susergroups', 'False');
INSERT INTO stables (id, system, name, dbname, denyhistory) VALUES (4, 'True', 'Holidays', 'sholiday', 'False');
INSERT INTO stables (id, system, name, dbname, denyhistory) VALUES (10, 'False', 'ng_webovastranka', 'ng_webovastranka', 'False');
INSERT INTO stables (id, system, name, dbname, denyhistory) VALUES (11, 'False', 'ng_nastaveniwebu', 'ng_nastaveniwebu', 'False');
INSERT INTO stables (id, system, name, dbname, denyhistory) VALUES (12, 'False', 'ng_navsteva', 'ng_navsteva', 'False');
INSERT INTO stables (id, system, name, dbname, denyhistory) VALUES (13, 'False', 'ng_navststranka', 'ng_navststranka', 'False');
INSERT INTO stables (id, system, name, dbname, denyhistory) VALUES (14, 'False', 'ng_hledanyvyraz', 'ng_hledanyvyraz', 'False');
INSERT INTO stables (id, system, name, dbname, denyhistory) VALUES (15, 'False', 'ng_prilohawebu', 'ng_prilohawebu', 'False');
INSERT INTO stables (id, system, name, dbname, denyhistory) VALUES (16, 'False', 'ng_mapa', 'ng_mapa', 'False');
INSERT INTO stables (id, system, name, dbname, denyhistory) VALUES (17, 'False', 'ng_mapovypodklad', 'ng_mapovypodklad', 'False');
INSERT INTO stables (id, system, name, dbname, denyhistory) VALUES (18, 'False', 'ng_mistonamape', 'ng_mistonamape', 'False');
INSERT INTO stables (id, system, name, dbname, denyhistory) VALUES (19, 'False', 'ng_obmistanamape', 'ng_obmistanamape', 'False');
INSERT INTO stables (id, system, name, dbname, denyhistory) VALUES (20, 'False', 'ng_regnavstevnik', 'ng_regnavstevnik', 'False');
INSERT INTO stables (id, system, name, dbname, denyhistory) VALUES (21, 'False', 'ng_nakupnikosik', 'ng_nakupnikosik', 'False');
INSERT INTO stables (id, system, name, dbname, denyhistory) VALUES (22, 'False', 'ng_aktivitawebu', 'ng_aktivitawebu', 'False');
SET GENERATOR stables_GEN TO 100;
INSERT INTO susers (id, system, loginname, password__, fullname, lng) VALUES (1, 'True', 'Administrator', '', 'Administrator', 'en');
INSERT INTO susers (id, system, loginname, password__, fullname, lng) VALUES (2, 'True', 'Anonymous', '', 'Anonymous', 'en');
SET GENERATOR susers_GEN TO 100;
INSERT INTO susergroups (id, system, name) VALUES (1, 'True', 'Administrators');
INSERT INTO susergroups (id, system, name) VALUES (2, 'True', 'External Users');
SET GENERATOR susergroups_GEN TO 100;
INSERT INTO susers_rights (id, userid, groupid) VALUES (1, 1, 1);
SET GENERATOR susers_rights_GEN TO 1;
INSERT INTO scolumns (id, form, name, dbname, type__, validation) VALUES (1, 1, 'Title', 'ng_title', 'TextBox', 'String');
INSERT INTO scolumns (id, form, name, dbname, type__, validation) VALUES (2, 1, 'State', 'ng_state', 'TextBox', 'String');
INSERT INTO scolumns (id, form, name, dbname, type__, validation) VALUES (3, 1, 'Modified by', 'ng_modifiedby', 'TextBox', 'String');
INSERT INTO scolumns (id, form, name, dbname, type__, validation) VALUES (4, 1, 'Description', 'ng_description', 'TextArea', 'String');
SET GENERATOR scolumns_GEN TO 100;
INSERT INTO ng_todo (id, pform, pid, userid, id2, pid2, ng_title, ng_state) VALUES (15959, 0, 0, 2, 0, 0, 'Testing Todo', 'open');
INSERT INTO ng_todo (id, pform, pid, userid, id2, pid2, ng_title, ng_state) VALUES (6991, 0, 0, 2, 0, 0, 'Testing Bug', 'open');
COMMIT;
