/*
 * Turns database rows into payloads for publishing exam reports and sends them over HTTP.
 * getPayloadExame and getPayload both copy patient, insurance, doctor and report fields out of
 * DataRow columns, trimming each value. The first returns an indented JSON string for one exam;
 * the second returns an unserialized ReceiverRequest for the caller to finish.
 * getNumeradorCntByTipo hands out the next number for a type and series from the cnt table,
 * through the Smart instance from _iconexaoDB. The two requisicao overloads post a body and
 * collapse every outcome into an "ok"/"error" status paired with a text.
 */
using Newtonsoft.Json;
using PxLibrary.Dados;
using Resultado.TELBELOR.Entidade;
using Resultado.TELBELOR.Entidade.Exam;
using Receptor = Resultado.TELBELOR.Entidade.Receiver;
using Resultado.TELBELOR.interfaces;
using Resultado.TELBELOR.Modelos;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;

namespace Resultado.TELBELOR.servico
{
    public partial class EnviarLaudoServico : IEnviaLaudo
    {
        /// <summary>
        /// Builds the JSON for one exam, packing every part into a single-element exams list under
        /// a header. Up to three requesting doctors (slots 1–3) are added twice: once under
        /// exam.requesters and again, each paired with the PDF, under
        /// information.reportsRequesters. The performer always comes from the psv4 columns.
        /// numeroExames is not read here.
        /// </summary>
        public string getPayloadExame(string status, string unitId, string numerador, string contadorItem, string tokenNotification, int numeroExames, string osm_dthr, DataRow exameDataRow, DataRow CnvDataRow, DataRow medicosEBase64ExameDataRow)
        {
            var exam = new ExamRequest();
            var header = new Header();
            header.id = numerador.ToString().Trim();
            // tratarData(..., 1) is called twice, once for the check and once for the value.
            // DateTime.MinValue becomes an empty string, which the serializer still writes because
            // only nulls and defaults are dropped.
            header.requestedAt = tratarData(osm_dthr.Trim(), 1) == DateTime.MinValue ? "" : tratarData(osm_dthr.Trim(), 1).ToString("yyyy-MM-dd");
            var instituicao = new Institution();
            instituicao.token = tokenNotification.ToString().Trim();
            instituicao.unitID = unitId.ToString().Trim();
            header.institution = instituicao;
            var examObj = new Exam();
            examObj.id = contadorItem;
            examObj.codeTUSS = exameDataRow["smk_cod_tuss"].ToString().Trim();
            examObj.status = status;
            // Set to null on purpose: NullValueHandling.Ignore then leaves codeLOINC out of the
            // JSON entirely.
            examObj.codeLOINC = null;
            examObj.description = exameDataRow["smk_nome"].ToString().Trim();
            examObj.performedAt = tratarData(exameDataRow["rcl_dthr_digit"].ToString().Trim(), 1) == DateTime.MinValue ? "" : tratarData(exameDataRow["rcl_dthr_digit"].ToString().Trim(), 1).ToString("yyyy-MM-dd");
            examObj.deliveredAt = tratarData(exameDataRow["rcl_dthr_lib"].ToString().Trim(), 1) == DateTime.MinValue ? "" : tratarData(exameDataRow["rcl_dthr_lib"].ToString().Trim(), 1).ToString("yyyy-MM-dd");
            var revenue = new Revenue();
            revenue.serviceOrderIdentifier = null;
            var insuranceObj = new Insurance();
            // The insurance holds the plan (pln_*), the provider holds the cnv_* pair, and the
            // provider is linked under the insurance, not under revenue.
            insuranceObj.id = CnvDataRow["pln_cod"].ToString().Trim();
            insuranceObj.name = CnvDataRow["pln_nome"].ToString().Trim();
            revenue.insurance = insuranceObj;
            var provider = new Provider();
            provider.id = CnvDataRow["cnv_cod"].ToString().Trim();
            provider.name = CnvDataRow["cnv_nome"].ToString().Trim();
            insuranceObj.provider = provider;
            examObj.revenue = revenue;
            // Created empty up front, so the JSON carries an empty requesters array when no slot
            // qualifies.
            examObj.requesters = new List<Requester>();
            // Slot 1 counts only when three things hold: osm_mreq is not blank, the smm_mreq_1
            // flag is exactly "S", and a psv_psv_cod was found for the doctor. The phone list
            // always gets one entry, even when psv_psv_fone1 is empty.
            if (medicosEBase64ExameDataRow["osm_mreq"].ToString().Trim().Length > 0 && (medicosEBase64ExameDataRow["smm_mreq_1"].ToString().Trim() == "S") && medicosEBase64ExameDataRow["psv_psv_cod"].ToString().Trim().Length > 0)
            {
                var requester = new Requester();
                requester.email = medicosEBase64ExameDataRow["psv_psv_email"].ToString().Trim();
                requester.id = medicosEBase64ExameDataRow["psv_psv_cod"].ToString().Trim();
                requester.name = medicosEBase64ExameDataRow["psv_psv_nome"].ToString().Trim();
                var phone = new Phone();
                phone.number = medicosEBase64ExameDataRow["psv_psv_fone1"].ToString().Trim();
                requester.phones = new List<Phone>();
                requester.phones.Add(phone);
                var license = new License();
                license.type = "CRM";
                license.number = medicosEBase64ExameDataRow["psv_psv_crm"].ToString().Trim();
                var state = new State();
                state.abbreviation = medicosEBase64ExameDataRow["psv_psv_uf"].ToString().Trim();
                license.state = state;
                requester.license = license;
                examObj.requesters.Add(requester);
            }
            // Same test as slot 1, using osm_mreq_2, smm_mreq_2 and the psv2_* columns. Each slot
            // is checked on its own, so slot 2 can appear without slot 1.
            if (medicosEBase64ExameDataRow["osm_mreq_2"].ToString().Trim().Length > 0 && (medicosEBase64ExameDataRow["smm_mreq_2"].ToString().Trim() == "S") && medicosEBase64ExameDataRow["psv2_psv_cod"].ToString().Trim().Length > 0)
            {
                var requester = new Requester();
                requester.email = medicosEBase64ExameDataRow["psv2_psv_email"].ToString().Trim();
                requester.id = medicosEBase64ExameDataRow["psv2_psv_cod"].ToString().Trim();
                requester.name = medicosEBase64ExameDataRow["psv2_psv_nome"].ToString().Trim();
                var phone = new Phone();
                phone.number = medicosEBase64ExameDataRow["psv2_psv_fone1"].ToString().Trim();
                requester.phones = new List<Phone>();
                requester.phones.Add(phone);
                var license = new License();
                license.type = "CRM";
                license.number = medicosEBase64ExameDataRow["psv2_psv_crm"].ToString().Trim();
                var state = new State();
                state.abbreviation = medicosEBase64ExameDataRow["psv2_psv_uf"].ToString().Trim();
                license.state = state;
                requester.license = license;
                examObj.requesters.Add(requester);
            }
            // Third and last slot, from osm_mreq_3, smm_mreq_3 and the psv3_* columns. No more
            // than three requesters can come from one row.
            if (medicosEBase64ExameDataRow["osm_mreq_3"].ToString().Trim().Length > 0 && (medicosEBase64ExameDataRow["smm_mreq_3"].ToString().Trim() == "S") && medicosEBase64ExameDataRow["psv3_psv_cod"].ToString().Trim().Length > 0)
            {
                var requester = new Requester();
                requester.email = medicosEBase64ExameDataRow["psv3_psv_email"].ToString().Trim();
                requester.id = medicosEBase64ExameDataRow["psv3_psv_cod"].ToString().Trim();
                requester.name = medicosEBase64ExameDataRow["psv3_psv_nome"].ToString().Trim();
                var phone = new Phone();
                phone.number = medicosEBase64ExameDataRow["psv3_psv_fone1"].ToString().Trim();
                requester.phones = new List<Phone>();
                requester.phones.Add(phone);
                var license = new License();
                license.type = "CRM";
                license.number = medicosEBase64ExameDataRow["psv3_psv_crm"].ToString().Trim();
                var state = new State();
                state.abbreviation = medicosEBase64ExameDataRow["psv3_psv_uf"].ToString().Trim();
                license.state = state;
                requester.license = license;
                examObj.requesters.Add(requester);
            }
            // Unlike the requesters, the performer is added with no check. Blank psv4 columns
            // still produce a performer with empty strings.
            var performer = new Performer();
            performer.email = medicosEBase64ExameDataRow["psv4_psv_email"].ToString().Trim();
            performer.id = medicosEBase64ExameDataRow["psv4_psv_cod"].ToString().Trim();
            performer.name = medicosEBase64ExameDataRow["psv4_psv_nome"].ToString().Trim();
            performer.phones = new List<Phone>();
            var phonePerformer = new Phone();
            phonePerformer.number = medicosEBase64ExameDataRow["psv4_psv_fone1"].ToString().Trim();
            performer.phones.Add(phonePerformer);
            var licensePerformer = new License();
            licensePerformer.type = "CRM";
            licensePerformer.number = medicosEBase64ExameDataRow["psv4_psv_crm"].ToString().Trim();
            var statePerformer = new State();
            statePerformer.abbreviation = medicosEBase64ExameDataRow["psv4_psv_uf"].ToString().Trim();
            licensePerformer.state = statePerformer;
            performer.license = licensePerformer;
            examObj.performers = new List<Performer>();
            examObj.performers.Add(performer);
            var informationObj = new Information();
            informationObj.reportsRequesters = new List<ReportsRequester>();
            var report = new Report();
            report.type = "PDF";
            // The trimmed arquivo column is sent as the report body, and the same text is copied
            // into every reportsRequester below.
            report.data = medicosEBase64ExameDataRow["arquivo"].ToString().Trim();
            report.status = status;
            informationObj.report = report;
            // An image is attached only when smm_tpcod is "S" and the trimmed smm_cod_amostra is
            // longer than two characters and starts with "AN". The length check keeps Substring(0,
            // 2) in range.
            if (exameDataRow["smm_tpcod"].ToString().Trim().Equals("S") && exameDataRow["smm_cod_amostra"].ToString().Trim().Length > 2 && exameDataRow["smm_cod_amostra"].ToString().Trim().Substring(0, 2).Equals("AN"))
            {
                var image = new Image();
                // Replace strips every "AN" and ":" from the untrimmed value, not just the prefix.
                // For example, "AN12:34" becomes "1234".
                image.accessCode = exameDataRow["smm_cod_amostra"].ToString().Replace("AN", "").Replace(":", "");
                informationObj.image = image;
            }
            // This repeats the slot-1 test from the requesters block, so a doctor added above also
            // gets a matching reportsRequester entry carrying the PDF and the status.
            if (medicosEBase64ExameDataRow["osm_mreq"].ToString().Trim().Length > 0 && (medicosEBase64ExameDataRow["smm_mreq_1"].ToString().Trim() == "S") && medicosEBase64ExameDataRow["psv_psv_cod"].ToString().Trim().Length > 0)
            {
                var requester = new Requester();
                requester.email = medicosEBase64ExameDataRow["psv_psv_email"].ToString().Trim();
                requester.id = medicosEBase64ExameDataRow["psv_psv_cod"].ToString().Trim();
                requester.name = medicosEBase64ExameDataRow["psv_psv_nome"].ToString().Trim();
                var phone = new Phone();
                phone.number = medicosEBase64ExameDataRow["psv_psv_fone1"].ToString().Trim();
                requester.phones = new List<Phone>();
                requester.phones.Add(phone);
                var license = new License();
                license.type = "CRM";
                license.number = medicosEBase64ExameDataRow["psv_psv_crm"].ToString().Trim();
                var state = new State();
                state.abbreviation = medicosEBase64ExameDataRow["psv_psv_uf"].ToString().Trim();
                license.state = state;
                requester.license = license;
                var reportsRequester = new ReportsRequester();
                reportsRequester.data = medicosEBase64ExameDataRow["arquivo"].ToString().Trim();
                reportsRequester.type = "PDF";
                reportsRequester.status = status;
                reportsRequester.requester = requester;
                informationObj.reportsRequesters.Add(reportsRequester);
            }
            // Slot-2 counterpart of the entry above, driven by the same three conditions as the
            // second requester.
            if (medicosEBase64ExameDataRow["osm_mreq_2"].ToString().Trim().Length > 0 && (medicosEBase64ExameDataRow["smm_mreq_2"].ToString().Trim() == "S") && medicosEBase64ExameDataRow["psv2_psv_cod"].ToString().Trim().Length > 0)
            {
                var requester = new Requester();
                requester.email = medicosEBase64ExameDataRow["psv2_psv_email"].ToString().Trim();
                requester.id = medicosEBase64ExameDataRow["psv2_psv_cod"].ToString().Trim();
                requester.name = medicosEBase64ExameDataRow["psv2_psv_nome"].ToString().Trim();
                var phone = new Phone();
                phone.number = medicosEBase64ExameDataRow["psv2_psv_fone1"].ToString().Trim();
                requester.phones = new List<Phone>();
                requester.phones.Add(phone);
                var license = new License();
                license.type = "CRM";
                license.number = medicosEBase64ExameDataRow["psv2_psv_crm"].ToString().Trim();
                var state = new State();
                state.abbreviation = medicosEBase64ExameDataRow["psv2_psv_uf"].ToString().Trim();
                license.state = state;
                requester.license = license;
                var reportsRequester = new ReportsRequester();
                reportsRequester.data = medicosEBase64ExameDataRow["arquivo"].ToString().Trim();
                reportsRequester.type = "PDF";
                reportsRequester.status = status;
                reportsRequester.requester = requester;
                informationObj.reportsRequesters.Add(reportsRequester);
            }
            // Slot-3 counterpart. The reportsRequesters list therefore holds exactly as many
            // entries as exam.requesters.
            if (medicosEBase64ExameDataRow["osm_mreq_3"].ToString().Trim().Length > 0 && (medicosEBase64ExameDataRow["smm_mreq_3"].ToString().Trim() == "S") && medicosEBase64ExameDataRow["psv3_psv_cod"].ToString().Trim().Length > 0)
            {
                var requester = new Requester();
                requester.email = medicosEBase64ExameDataRow["psv3_psv_email"].ToString().Trim();
                requester.id = medicosEBase64ExameDataRow["psv3_psv_cod"].ToString().Trim();
                requester.name = medicosEBase64ExameDataRow["psv3_psv_nome"].ToString().Trim();
                var phone = new Phone();
                phone.number = medicosEBase64ExameDataRow["psv3_psv_fone1"].ToString().Trim();
                requester.phones = new List<Phone>();
                requester.phones.Add(phone);
                var license = new License();
                license.type = "CRM";
                license.number = medicosEBase64ExameDataRow["psv3_psv_crm"].ToString().Trim();
                var state = new State();
                state.abbreviation = medicosEBase64ExameDataRow["psv3_psv_uf"].ToString().Trim();
                license.state = state;
                requester.license = license;
                var reportsRequester = new ReportsRequester();
                reportsRequester.data = medicosEBase64ExameDataRow["arquivo"].ToString().Trim();
                reportsRequester.type = "PDF";
                reportsRequester.status = status;
                reportsRequester.requester = requester;
                informationObj.reportsRequesters.Add(reportsRequester);
            }
            examObj.information = informationObj;
            exam.header = header;
            exam.exams = new List<Exam>();
            exam.exams.Add(examObj);
            // Ignoring defaults drops null strings and zero-valued numbers, but an empty string is
            // not a string's default, so blank fields are still written. TypeNameHandling.None
            // keeps type names out of the output.
            var jsonSerializerSettings = new JsonSerializerSettings()
            {
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore,
                MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore,
                TypeNameHandling = TypeNameHandling.None
            };
            // Indented formatting adds whitespace to the body but does not change the data.
            return JsonConvert.SerializeObject(exam, Formatting.Indented, jsonSerializerSettings);
        }
        /// <summary>
        /// Builds the receiver request for a whole order without serializing it. The header carries
        /// the counts, the protocol identifier/password pair and the patient. The report and its
        /// per-doctor copies come from one concatenated Base64 text and a list of doctor rows.
        /// </summary>
        public Receptor.ReceiverRequest getPayload(string unitId, string numerador, string numeradorPIC, string numeradorPCC, string tokenNotification, int numeroExames, string osm_dthr, string laudoBase64Concatenado, DataRow pacDataRow, List<DataRow> listaMedicos, string rclStat = null)
        {
            Receptor.ReceiverRequest receiver = new Receptor.ReceiverRequest();
            Receptor.Header header = new Receptor.Header();
            header.id = numerador.ToString().Trim();
            header.numberExams = numeroExames;
            // The same MinValue-to-empty-string rule as in getPayloadExame applies to the request
            // date.
            header.requestedAt = tratarData(osm_dthr.Trim(), 1) == DateTime.MinValue ? "" : tratarData(osm_dthr.Trim(), 1).ToString("yyyy-MM-dd");
            Receptor.Institution instituicao = new Receptor.Institution();
            // Unlike getPayloadExame, the token and unitId are passed through without trimming.
            instituicao.token = tokenNotification;
            instituicao.unitID = unitId;
            header.institution = instituicao;
            Receptor.Protocol protocol = new Receptor.Protocol();
            protocol.identifier = numeradorPIC;
            protocol.password = numeradorPCC;
            header.protocol = protocol;
            Receptor.Patient patient = new Receptor.Patient();
            patient.id = pacDataRow["pac_reg"].ToString().Trim();
            // The social name replaces pac_nome only when pac_flag_social is exactly "S" after
            // trimming.
            patient.name = (!pacDataRow["pac_flag_social"].ToString().Trim().Equals("S") ? pacDataRow["pac_nome"].ToString().Trim() : pacDataRow["pac_nome_social"].ToString().Trim());
            // Anything other than "M" or "F", including blank, maps to "U". For example, "m" in
            // lower case becomes "U".
            patient.gender = (pacDataRow["pac_sexo"].ToString().Trim() != "M" && pacDataRow["pac_sexo"].ToString().Trim() != "F" ? "U" : pacDataRow["pac_sexo"].ToString().Trim());
            patient.email = pacDataRow["pac_email"].ToString().Trim();
            patient.birthDate = pacDataRow["pac_nasc"].ToString().Trim();
            header.patient = patient;
            // This first Document is added only in the RG branch. The CPF branch makes a new
            // instance so it does not overwrite the RG entry already in the list.
            Receptor.Document document = new Receptor.Document();
            patient.documents = new List<Receptor.Document>();
            if (pacDataRow["pac_numrg"].ToString().Trim().Length > 0)
            {
                document.number = pacDataRow["pac_numrg"].ToString().Trim();
                document.type = "RG";
                document.ufExpedition = pacDataRow["pac_numrg_uf"].ToString().Trim();
                patient.documents.Add(document);
            }
            // The CPF document takes its ufExpedition from the RG state column, since no other
            // state column is read.
            if (pacDataRow["pac_numcpf"].ToString().Trim().Length > 0)
            {
                document = new Receptor.Document();
                document.number = pacDataRow["pac_numcpf"].ToString().Trim();
                document.type = "CPF";
                document.ufExpedition = pacDataRow["pac_numrg_uf"].ToString().Trim();
                patient.documents.Add(document);
            }
            // One phone is always added, even when pac_fone is empty.
            Receptor.Phone phone = new Receptor.Phone();
            phone.number = pacDataRow["pac_fone"].ToString().Trim();
            patient.phones = new List<Receptor.Phone>();
            patient.phones.Add(phone);
            Receptor.Information informationObj = new Receptor.Information();
            Receptor.Report report = new Receptor.Report();

            // A null rclStat means the released case: status "L" with the concatenated PDF. Any
            // other status leaves report.data unset, so no PDF travels with it.
            if (rclStat == null)
            {
                report.status = "L";
                report.data = laudoBase64Concatenado;
            }
            else
            {
                report.status = rclStat;
            }
            
            informationObj.report = report;
            informationObj.reportsRequesters = new List<ReportsRequester>();
            // Each doctor row is tested against the same three slot conditions as in
            // getPayloadExame. Rows are not compared with each other, so a doctor who appears in
            // two rows gets two entries.
            foreach (DataRow row in listaMedicos)
            {
                if (row["osm_mreq"].ToString().Trim().Length > 0 && (row["smm_mreq_1"].ToString().Trim() == "S") && row["psv_psv_cod"].ToString().Trim().Length > 0)
                {
                    var reportsRequester = new ReportsRequester();
                    var requester = new Requester();
                    requester.email = row["psv_psv_email"].ToString().Trim();
                    requester.id = row["psv_psv_cod"].ToString().Trim();
                    requester.name = row["psv_psv_nome"].ToString().Trim();
                    var phone1 = new Phone();
                    phone1.number = row["psv_psv_fone1"].ToString().Trim();
                    requester.phones = new List<Phone>();
                    requester.phones.Add(phone1);
                    var license = new License();
                    license.type = "CRM";
                    license.number = row["psv_psv_crm"].ToString().Trim();
                    var state = new State();
                    state.abbreviation = row["psv_psv_uf"].ToString().Trim();
                    license.state = state;
                    requester.license = license;
                    // Requesters get the same data as the report: the PDF only when it is released.
                    reportsRequester.data = informationObj.report.data;
                    reportsRequester.type = "PDF";
                    reportsRequester.status = informationObj.report.status;
                    reportsRequester.requester = requester;
                    informationObj.reportsRequesters.Add(reportsRequester);
                }
                // Slot 2 of the current row. It reads report.data and report.status after they
                // were fixed above, so it follows the same release rule as slot 1.
                if (row["osm_mreq_2"].ToString().Trim().Length > 0 && (row["smm_mreq_2"].ToString().Trim() == "S") && row["psv2_psv_cod"].ToString().Trim().Length > 0)
                {
                    var reportsRequester = new ReportsRequester();
                    var requester = new Requester();
                    requester.email = row["psv2_psv_email"].ToString().Trim();
                    requester.id = row["psv2_psv_cod"].ToString().Trim();
                    requester.name = row["psv2_psv_nome"].ToString().Trim();
                    var phone1 = new Phone();
                    phone1.number = row["psv2_psv_fone1"].ToString().Trim();
                    requester.phones = new List<Phone>();
                    requester.phones.Add(phone1);
                    var license = new License();
                    license.type = "CRM";
                    license.number = row["psv2_psv_crm"].ToString().Trim();
                    var state = new State();
                    state.abbreviation = row["psv2_psv_uf"].ToString().Trim();
                    license.state = state;
                    requester.license = license;
                    reportsRequester.data = informationObj.report.data;
                    reportsRequester.type = "PDF";
                    reportsRequester.status = informationObj.report.status;
                    reportsRequester.requester = requester;
                    informationObj.reportsRequesters.Add(reportsRequester);
                }
                // Slot 3 of the current row. An empty listaMedicos leaves reportsRequesters as an
                // empty list rather than null.
                if (row["osm_mreq_3"].ToString().Trim().Length > 0 && (row["smm_mreq_3"].ToString().Trim() == "S") && row["psv3_psv_cod"].ToString().Trim().Length > 0)
                {
                    var reportsRequester = new ReportsRequester();
                    var requester = new Requester();
                    requester.email = row["psv3_psv_email"].ToString().Trim();
                    requester.id = row["psv3_psv_cod"].ToString().Trim();
                    requester.name = row["psv3_psv_nome"].ToString().Trim();
                    var phone1 = new Phone();
                    phone1.number = row["psv3_psv_fone1"].ToString().Trim();
                    requester.phones = new List<Phone>();
                    requester.phones.Add(phone1);
                    var license = new License();
                    license.type = "CRM";
                    license.number = row["psv3_psv_crm"].ToString().Trim();
                    var state = new State();
                    state.abbreviation = row["psv3_psv_uf"].ToString().Trim();
                    license.state = state;
                    requester.license = license;
                    reportsRequester.data = informationObj.report.data;
                    reportsRequester.type = "PDF";
                    reportsRequester.status = informationObj.report.status;
                    reportsRequester.requester = requester;
                    informationObj.reportsRequesters.Add(reportsRequester);
                }
            }
            // The object is returned as built. Serializing it and sending it are left to the
            // caller.
            receiver.information = informationObj;
            receiver.header = header;
            return receiver;
        }

        /// <summary>
        /// Returns the next counter value for the pair (chave, serie) and stores it back in cnt.
        /// For example, a stored max of 41 is updated to 42 and 42 is returned. If no value can be
        /// read, it returns 0.
        /// </summary>
        public int getNumeradorCntByTipo(string chave, int serie = 0)
        {
            int numeroAtual = 0;
            Smart smartData = _iconexaoDB.getInstacia();
            // Doubling single quotes keeps a quote inside chave from ending the SQL string
            // literal, since the value is placed straight into the command text.
            string chaveSql = chave == null ? null : chave.Replace("'", "''");
            // MAX over no matching rows still returns one row, with a NULL value. That NULL turns
            // into an empty string through ToString, which is why the check below tests the length
            // too.
            string commandText = $"SELECT max(cnt_num) numerador from cnt where cnt_tipo = '{chaveSql}' and cnt_serie={serie.ToString()}";
            DataSet data = smartData.getDataSet(commandText);
            if (data.Tables[0].Rows.Count == 0 || data.Tables[0].Select().FirstOrDefault()["numerador"].ToString().Trim().Length == 0)
            {
                // The not exists check looks at cnt_tipo and serie, so a tipo that exists only
                // under another serie gets its own row for this serie.
                smartData.Execute($"insert into cnt(cnt_tipo, cnt_serie, cnt_num) select '{chaveSql}',{serie.ToString()}, 0 from cfg where not exists(select 1 from cnt where cnt_tipo = '{chaveSql}' and cnt_serie={serie.ToString()})");
                // Re-reads so the loop sees the 0 just inserted. The INSERT…SELECT adds one row
                // for each row in cfg, so an empty cfg inserts nothing and the value read stays
                // empty.
                data = smartData.getDataSet(commandText);
            }
            foreach (DataRow drResultado in data.Tables[0].Rows)
            {
                // Int32.Parse throws FormatException on an empty value, so the method expects a
                // numeric max at this point. The +1 is written back before returning.
                numeroAtual = Int32.Parse(drResultado["numerador"].ToString());
                numeroAtual = numeroAtual + 1;
                // The UPDATE matches every cnt row for this tipo and serie, setting all of them to
                // the new number.
                smartData.Execute($"update cnt set cnt_num={numeroAtual.ToString()} where cnt_tipo='{chaveSql}' and cnt_serie={serie.ToString()}");
            }
            return numeroAtual;
        }

        /// <summary>
        /// Sends one HTTP request and folds every WebException outcome into the returned pair.
        /// Index 0 holds "ok" or "error", and index 1 holds the response body or the exception
        /// message. req is not read inside this overload.
        /// </summary>
        public string[] requisicao(ProcessarRequest req, string url, string method, string contentType, string accept, string parametros, string header, string token)
        {
            // Both slots start as empty strings, so callers never see nulls in the array.
            string[] response = new string[2];
            response[0] = "";
            response[1] = "";
            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = method;
                httpWebRequest.Accept = accept;
                httpWebRequest.ContentType = contentType;
                httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip;
                // header is read with .Length, so it must not be null. A custom header is added
                // only when a name is given, with token as its value.
                if (header.Length > 0)
                {
                    httpWebRequest.Headers.Add(header, token);
                }
                HttpWebResponse httpResponse;
                // With no parameters nothing is written, so a GET sends no body.
                if (!String.IsNullOrEmpty(parametros))
                {
                    // ContentLength is the UTF-8 byte count, not the character count. For example,
                    // "ação" is 4 characters but 6 bytes.
                    byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(parametros);
                    httpWebRequest.ContentLength = byteArray.Length;
                    using (var requestStream = httpWebRequest.GetRequestStream())
                    {
                        requestStream.Write(byteArray, 0, byteArray.Length);
                    }
                }
                // HttpWebRequest throws WebException for 4xx and 5xx replies, so only successful
                // responses reach the "ok" path below.
                httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (var responseErr = httpResponse)
                {
                    // The status code is logged on success too, under the same label the catch
                    // block uses.
                    Constantes.WriteLineLog("Error code: {0}", responseErr.StatusCode.ToString());
                    using (Stream data = httpResponse.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        response[0] = "ok";
                        response[1] = reader.ReadToEnd();
                    }
                }
                // Exceptions other than WebException, such as a malformed URL rejected by
                // WebRequest.Create, are not caught and reach the caller.
                return response;
            }
            catch (WebException err)
            {
                // err.Response is null when no HTTP reply arrived, as with a DNS or connection
                // failure, and is set when the server answered with an error status.
                using (var responseErr = err.Response)
                {
                    // With no reply to read, the exception message becomes the result text.
                    if (responseErr == null)
                    {
                        response[0] = "error";
                        response[1] = err.Message;
                        return response;
                    }
                    // The cast assumes an HTTP response, which matches a request created from an
                    // http or https URL.
                    var errorResponse = (HttpWebResponse)responseErr;
                    Constantes.WriteLineLog("Error code: {0}", errorResponse.StatusCode.ToString());
                    using (Stream data = responseErr.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        response[0] = "error";
                        // The server's error body is returned as-is, so callers can parse its
                        // details in the same way as a success body.
                        response[1] = reader.ReadToEnd();
                        return response;
                    }
                }
            }
        }

        /// <summary>
        /// Same request and result shape as the overload above, without the ProcessarRequest
        /// argument. Only the log labels differ.
        /// </summary>
        public string[] requisicao(string url, string method, string contentType, string accept, string parametros, string header, string token)
        {
            string[] response = new string[2];
            response[0] = "";
            response[1] = "";
            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = method;
                httpWebRequest.Accept = accept;
                httpWebRequest.ContentType = contentType;
                // GZip-encoded replies are decompressed before ReadToEnd, so callers always get
                // plain text.
                httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip;
                if (header.Length > 0)
                {
                    httpWebRequest.Headers.Add(header, token);
                }
                HttpWebResponse httpResponse;
                if (!String.IsNullOrEmpty(parametros))
                {
                    byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(parametros);
                    httpWebRequest.ContentLength = byteArray.Length;
                    using (var requestStream = httpWebRequest.GetRequestStream())
                    {
                        requestStream.Write(byteArray, 0, byteArray.Length);
                    }
                }
                httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (var responseErr = httpResponse)
                {
                    // Logged for every successful reply, before the body is read.
                    Constantes.WriteLineLog("Comunication code: {0}", responseErr.StatusCode.ToString());
                    using (Stream data = httpResponse.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    { 
                        response[0] = "ok";
                        response[1] = reader.ReadToEnd();
                    }
                }
                return response;
            }
            catch (WebException err)
            {
                // The response, its stream and the reader are disposed by nested using blocks,
                // including on the early return.
                using (var responseErr = err.Response)
                {
                    if (responseErr == null)
                    {
                        response[0] = "error";
                        response[1] = err.Message;
                        return response;
                    }
                    var errorResponse = (HttpWebResponse)responseErr;
                    // Logged only when the server actually replied. The no-reply case above
                    // returns before reaching this point.
                    Constantes.WriteLineLog("Error Comunication code: {0}", errorResponse.StatusCode.ToString());
                    using (Stream data = responseErr.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        response[0] = "error";
                        response[1] = reader.ReadToEnd();
                        return response;
                    }
                }
            }
        }
    }
}
