/*
 * Runs raw SQL on the database connection of a given session. Two methods issue fixed statements:
 * one truncates ChangeInfos, the other overwrites the Password of Operators row 1 and the Value of
 * two SystemInfos rows. TupleAnonimizujWork rewrites one tuple. It reads the tuple's
 * line-separated FieldsCode text, picks the fields listed for the definition's symbol in
 * GetFieldDef, overwrites their indexed copies and, for text and list fields, their lines, then
 * writes FieldsCode back. Statements run one at a time, and the class opens no transaction of its
 * own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Soneta.Business;
using Microsoft.Data.SqlClient;
using Soneta.Business.App;
using Soneta.Business.Runtime;
using Soneta.Core;
using Soneta.Core.DbTuples;
using Soneta.Langs;
using Soneta.Types;

namespace dorbenor.anonimizacja
{
    public class ConnectorService
    {
        /// <summary>
        /// Connection taken once in the constructor and used by every statement this instance runs.
        /// </summary>
        private Connection cn;
        private Database db;
        private readonly Session _session;
        public ConnectorService(Session session)
        {
            _session = session;
            db = session.Login.Database;
            cn = db.PeekConnection(DatabaseType.DbConnection);
        }

        [TranslateIgnore]
        public void DeleteChangeInfos()
        {
            StringBuilder stringBuilder = new StringBuilder();
            // TRUNCATE removes every row of ChangeInfos in one statement, with no WHERE clause.
            stringBuilder.Append("TRUNCATE TABLE ChangeInfos");
            ExecuteCommand(stringBuilder);
        }

        [TranslateIgnore]
        public void DeletePasswordAndLicence()
        {
            StringBuilder stringBuilder = new StringBuilder();
            // The three updates are separate statements, each with its literal value written into
            // the SQL text and no parameters.
            stringBuilder.Append("update Operators set Password = 'PASSWORD_HASH_PLACEHOLDER' where ID = 1");
            ExecuteCommand(stringBuilder);

            StringBuilder stringBuilder2 = new StringBuilder();
            stringBuilder2.Append("update SystemInfos set Value = 'LICENSE_KEY_PLACEHOLDER' where Ident = 7");
            ExecuteCommand(stringBuilder2);

            StringBuilder stringBuilder3 = new StringBuilder();
            stringBuilder3.Append("update SystemInfos set Value = '00000003' where Ident = 10");
            ExecuteCommand(stringBuilder3);
        }

        [TranslateIgnore]
        public void TupleAnonimizujWork(int tuple, List<RuntimeFieldDefinition> fields, DbTupleDefinition def)
        {
            // Any exception in this method, from the reader cast to a failed update, is caught and
            // discarded, so the caller's loop goes on with the next tuple; updates already run for
            // this tuple are not undone here.
            try
            {
                DataTable dt = new DataTable();
                // The tuple ID is an int, so the interpolated text is only digits; the cast needs
                // the returned reader to be a SqlDataReader.
                SqlDataReader data = (SqlDataReader)cn.ExecuteCommand(ExecuteMode.ExecuteDbReader, $"select FieldsCode from Tuples where ID = {tuple}");
                dt.Load(data);
                // Names of the fields to anonymise for this definition symbol; unlisted symbols
                // give null.
                string[] defsArray = GetFieldDef(def.Symbol);
                foreach (DataRow row in dt.Rows)
                {
                    if (row.ItemArray.Length > 0)
                    {
                        // Split keeps empty entries, so array index n is line n and a field's Lp
                        // indexes its line directly; a NULL column becomes an empty string and a
                        // one-element array.
                        string[] doAnonimizacji = row.ItemArray[0].ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
                        // Keeps fields named in the symbol's list whose Lp points inside the text:
                        // with 3 lines, Lp 0 to 2 pass and Lp 3 is dropped.
                        List<RuntimeFieldDefinition> listOfDefinicjeWypelnione = fields
                            .Where(fds => defsArray.Contains(fds.Name))
                            .Where(fds => doAnonimizacji.Count() > fds.Lp)
                            .ToList();

                        foreach (var fds in listOfDefinicjeWypelnione)
                        {
                            // Only Text and List fields have their FieldsCode line replaced;
                            // fields of other types are still updated in RuntimeIndexedFields
                            // below.
                            if (RuntimeFieldType.Text == fds.FieldType || RuntimeFieldType.List == fds.FieldType)
                            {
                                doAnonimizacji[fds.Lp] = "zanonimizowano";
                            }

                            List<object> paramsObj = new List<object>(){"zanonimizowano", tuple, fds.ID};
                            // @0, @1 and @2 take the list's values in order, so DataKey and Data
                            // both become the marker text for this tuple's rows of that field.
                            string commandText1 = "update RuntimeIndexedFields set DataKey = @0, Data = @0 where ParentType = 'Tuples' and Parent = @1 and FieldDef = @2";
                            cn.ExecuteCommand(ExecuteMode.ExecuteNonQuery, commandText1, paramsObj);
                        }
                        StringBuilder fieldsCode = new StringBuilder();
                        // Every line, empty ones included, is followed by CRLF, so line positions
                        // and Lp indices keep matching; the last CRLF is dropped below, so the text
                        // ends as it did.
                        foreach (var line in doAnonimizacji)
                        {
                            if (string.IsNullOrEmpty(line))
                            {
                                fieldsCode.Append("\r\n");
                            }
                            else
                            {
                                fieldsCode.Append(line + "\r\n");
                            }

                        }
                        // Split always yields at least one element, so at least two characters
                        // were appended and the length cannot go negative. Example: "A\r\n\r\nB"
                        // with a Text field at Lp 2 is rebuilt as "A\r\n\r\nzanonimizowano".
                        fieldsCode.Length -= 2;
                        List<object> paramsObj2 = new List<object>();

                        paramsObj2.Add(fieldsCode.ToString());
                        paramsObj2.Add(tuple);

                        string commandText2 = "update Tuples set FieldsCode = @0 where ID = @1";
                        // FieldsCode is written back for every row read, even when no line
                        // changed.
                        cn.ExecuteCommand(ExecuteMode.ExecuteNonQuery, commandText2,
                            paramsObj2);
                    }
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Maps a definition symbol to the field names TupleAnonimizujWork overwrites. Matching
        /// against RuntimeFieldDefinition.Name is exact, so spelling and diacritics count, as with
        /// "Imię" for APP6 and "Imie" for APP4, APP5 and APP9.
        /// </summary>
        private string[] GetFieldDef(string def)
        {
            switch (def)
            {
                case "WSP":
                    return new[] { "Komentarz", "HistoriaKomentarzy" };
                case "APP9":
                    return new string[] { "Imie", "Imie2", "Nazwisko", "MiejsceUr", "PESEL", "Paszport", "InfoZam", "InfoKor", "NazwiskoRodowe", "InfoIdentyfikator", "PESELId", "NIPId", "InfoZagr", "ZagrNIP", "ZagrRodzaj", "ZagrKraj", "Ulica", "ZagranicznyKodPocztowy", "Poczta", "Miejscowosc", "Gmina", "Powiat", "Kraj", "NrDomu", "NrLokalu", "Telefon", "Faks", "Ulica1", "ZagranicznyKodPocztowy1", "Poczta1", "Miejscowosc1", "Gmina1", "Powiat1", "Kraj1", "NrDomu1", "NrLokalu1", "Telefon1", "Faks1", "GLN1", "Ulica2", "ZagranicznyKodPocztowy2", "Poczta2", "Miejscowosc2", "Gmina2", "Powiat2", "Kraj2", "NrDomu2", "NrLokalu2", "Telefon2", "Faks2", "GLN2", "InfoStanRodzinny", "InfoOsobaWypadek", "Info", "InfoPesel", "InfoOswiad1", "InfoOswiad2", "InfoOswiad3", "InfoOswiad4", "Komentarz", "KomentarzHistoria", "InfoPESELID", "InfoAdresZam", "KopiujPESEL" };
                case "APP8":
                    return new string[] { "RachunekBankowy", "SWIFT", "Informacja1", "Informacja2", "InfoRachunek", "InfoPracownik", "InfoRachunek2", "InfoZleceniobiorca", "InfoRachunek3", "InfoRachunek4", "Komentarz", "KomentarzHistoria", "Info", "NazwaSpolki", "AdresSpolki" };
                case "APP7":
                    return new string[] { "PracownikImie", "PracownikNazwisko", "Komentarz", "KomentarzHistoria", "Info" };
                case "APP6":
                    return new string[] { "Imię", "Nazwisko", "PESEL", "Powiat", "Gmina", "Poczta", "Miejscowosc", "Ulica", "NrDomu", "NrLokalu", "Kraj", "Paszport", "InfoPaszport", "InfoPESEL", "Komentarz", "InfoAdres", "KomentarzHistoria", "Info", "ZagranicznyKodPocztowy", "Telefon", "Faks", "Imię1", "Imię2", "Imię3", "Imię4", "Nazwisko1", "Nazwisko2", "Nazwisko3", "Nazwisko4", "PESEL1", "PESEL2", "PESEL3", "PESEL4", "Powiat1", "Powiat2", "Powiat3", "Powiat4", "Gmina1", "Gmina2", "Gmina3", "Gmina4", "Poczta1", "Poczta2", "Poczta3", "Poczta4", "Miejscowosc1", "Miejscowosc2", "Miejscowosc3", "Miejscowosc4", "Ulica1", "Ulica2", "Ulica3", "Ulica4", "NrDomu1", "NrDomu2", "NrDomu3", "NrDomu4", "NrLokalu1", "NrLokalu2", "NrLokalu3", "NrLokalu4", "Kraj1", "Kraj2", "Kraj3", "Kraj4", "Paszport1", "Paszport2", "Paszport3", "Paszport4", "InfoPaszport1", "InfoPaszport2", "InfoPaszport3", "InfoPaszport4", "InfoPESEL1", "InfoPESEL2", "InfoPESEL3", "InfoPESEL4", "InfoAdres1", "InfoAdres2", "InfoAdres3", "InfoAdres4", "ZagranicznyKodPocztowy1", "ZagranicznyKodPocztowy2", "ZagranicznyKodPocztowy3", "ZagranicznyKodPocztowy4", "Telefon1", "Telefon2", "Telefon3", "Telefon4", "Faks1", "Faks2", "Faks3", "Faks4" };
                case "APP5":
                    return new string[] { "Imie", "Imie2", "Nazwisko", "Matka", "Ojciec", "Obywatelstwo", "MiejsceUr", "PESEL", "Paszport", "InfoZam", "InfoKor", "StanRodzinny", "OsobaWypadek", "NazwiskoRodowe", "Dowod", "DowodWydany", "DowodMiejsce", "DowodInny", "InfoIdentyfikator", "PESELId", "InfoZagr", "ZagrNIP", "ZagrRodzaj", "ZagrKraj", "Ulica", "ZagranicznyKodPocztowy", "Poczta", "Miejscowosc", "Gmina", "Powiat", "Kraj", "NrDomu", "NrLokalu", "Telefon", "Faks", "GLN", "Ulica1", "ZagranicznyKodPocztowy1", "Poczta1", "Miejscowosc1", "Gmina1", "Powiat1", "Kraj1", "NrDomu1", "NrLokalu1", "Telefon1", "Faks1", "GLN1", "Ulica2", "ZagranicznyKodPocztowy2", "Poczta2", "Miejscowosc2", "Gmina2", "Powiat2", "NrDomu2", "NrLokalu2", "Telefon2", "Faks2", "GLN2", "InfoStanRodzinny", "InfoOsobaWypadek", "InfoDowod", "Komentarz", "InfoPESEL", "InfoAdresZam", "KomentarzHistoria", "KopiujPESEL", "Info", "Info2", "Info3", "AdresWypadek", "TelefonWypadek" };
                case "APP4":
                    return new string[] { "Imie", "Imie2", "Nazwisko", "Matka", "Ojciec", "Obywatelstwo", "MiejsceUr", "PESEL", "Paszport", "InfoZam", "InfoKor", "StanRodzinny", "OsobaWypadek", "NazwiskoRodowe", "Dowod", "DowodWydany", "DowodMiejsce", "DowodInny", "InfoIdentyfikator", "PESELId", "InfoZagr", "ZagrNIP", "ZagrRodzaj", "ZagrKraj", "Ulica", "ZagranicznyKodPocztowy", "Poczta", "Miejscowosc", "Gmina", "Powiat", "Kraj", "NrDomu", "NrLokalu", "Telefon", "Faks", "Ulica1", "ZagranicznyKodPocztowy1", "Poczta1", "Miejscowosc1", "Gmina1", "Powiat1", "Kraj1", "NrDomu1", "NrLokalu1", "Telefon1", "Faks1", "GLN1", "Ulica2", "ZagranicznyKodPocztowy2", "Poczta2", "Miejscowosc2", "Gmina2", "Powiat2", "Kraj2", "NrDomu2", "NrLokalu2", "Telefon2", "Faks2", "GLN2", "InfoStanRodzinny", "InfoOsobaWypadek", "InfoDowod", "Komentarz", "InfoPESEL", "InfoAdresZam", "KomentarzHistoria", "Info", "AdresWypadek", "TelefonWypadek", "ZagrKrajEN" };
                case "APP13":
                    return new string[] { "SeriaNumer", "WydanyPrzez" };
                case "APP10":
                    return new string[] { "NazwaSpolki", "AdresSpolki", "Zamieszkanie", "KodPocztowy", "Ulica", "NrDomu", "NrMieszkania", "NIP", "PESEL", "NazwaUS", "Konto", "Komentarz", "KomentarzHistoria", "Info" };
                default:
                    // With null, Contains throws as soon as a field is checked, and the catch in
                    // TupleAnonimizujWork ends that tuple's processing before FieldsCode is
                    // written.
                    return null;
            }
        }


        /// <summary>
        /// Runs the builder's text as a non-query on the shared connection.
        /// </summary>
        private void ExecuteCommand(StringBuilder stringBuilder)
        {
            this.cn.ExecuteCommand(ExecuteMode.ExecuteNonQuery, stringBuilder.ToString());
        }
    }
}
