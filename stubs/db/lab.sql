-- Stand-in for the lab system's own tables (the maker's database), with the columns that the
-- integration's SQL names.
CREATE TABLE osm (
    osm_serie numeric, osm_num numeric, osm_str varchar(20), osm_dthr timestamp, osm_cnv varchar(20), osm_pln_cod varchar(20),
    osm_mreq varchar(20), osm_mreq_2 varchar(20), osm_mreq_3 varchar(20), osm_click_prot_id varchar(100), osm_click_prot_senha varchar(100)
);
CREATE TABLE smm (
    smm_osm_serie numeric, smm_osm numeric, smm_num numeric, smm_cod varchar(20), smm_tpcod varchar(10), smm_cod_amostra varchar(40),
    smm_exec varchar(1), smm_ind_prt varchar(1), smm_mreq_1 varchar(1), smm_mreq_2 varchar(1), smm_mreq_3 varchar(1),
    smm_mte_serie numeric, smm_mte_seq numeric, smm_sfat varchar(1), smm_vlr numeric
);
CREATE TABLE rcl (
    rcl_osm_serie numeric, rcl_osm numeric, rcl_smm numeric, rcl_cod varchar(20), rcl_tpcod varchar(10), rcl_pac numeric,
    rcl_stat varchar(1), rcl_conclusao varchar(1), rcl_dthr timestamp, rcl_dthr_lib timestamp, rcl_dthr_atual timestamp,
    rcl_dthr_digit timestamp, rcl_ind_avaliado varchar(1), rcl_med varchar(20), rcl_ret_num numeric,
    rcl_p_osm_serie numeric, rcl_p_osm numeric, rcl_p_smm numeric
);
CREATE TABLE smk (
    smk_cod varchar(20), smk_tipo varchar(10), smk_nome varchar(200), smk_cod_tuss varchar(20), smk_ind_web_laudo varchar(1),
    smk_ind_sigiloso varchar(1), smk_diligen varchar(1)
);
CREATE TABLE pac (
    pac_reg numeric, pac_nome varchar(200), pac_sexo varchar(1), pac_email varchar(200), pac_nasc timestamp, pac_numrg varchar(20),
    pac_numcpf varchar(20), pac_numrg_uf varchar(2), pac_fone varchar(40), pac_flag_social varchar(1), pac_nome_social varchar(200)
);
CREATE TABLE psv (
    psv_cod varchar(20), psv_nome varchar(200), psv_fone1 varchar(40), psv_email varchar(200), psv_crm varchar(20), psv_uf varchar(2)
);
CREATE TABLE str (str_cod varchar(20), str_str_cod varchar(20), str_emp_cod varchar(20));
CREATE TABLE gcc (gcc_cod varchar(20), gcc_str_cod varchar(20), gcc_default varchar(1));
CREATE TABLE cnv (cnv_cod varchar(20), cnv_nome varchar(200), cnv_caixa_fatura varchar(1));
CREATE TABLE pln (pln_cod varchar(20), pln_cnv_cod varchar(20), pln_nome varchar(200));
CREATE TABLE mte (mte_serie numeric, mte_seq numeric, mte_status varchar(1), mte_del_logica varchar(1));
CREATE TABLE rdi (rdi_mte_serie numeric, rdi_mte_seq numeric, rdi_valor numeric, rdi_forma_pag varchar(1), rdi_recepcao varchar(1));
CREATE TABLE dll (dll_osm_serie numeric, dll_osm_num numeric, dll_smm_num numeric, dll_edl_cod varchar(20), dll_dthr timestamp);
CREATE TABLE edl (edl_cod varchar(20), edl_ind_laudo_quarentena varchar(1), edl_ind_bloq_weblaudos varchar(1));
CREATE TABLE law (law_smk_tipo varchar(10), law_smk_cod varchar(20), law_usi_tipo varchar(5));
CREATE TABLE rpe (rpe_osm_serie numeric, rpe_osm_num numeric, rpe_smm_num numeric, rpe_ind_nova_amostra varchar(1));
CREATE TABLE img_rcl (img_rcl_rcl_dthr timestamp, img_rcl_rcl_cod varchar(20), img_rcl_impressao varchar(1));
CREATE TABLE lil (
    lil_osm_serie numeric, lil_osm_num numeric, lil_smm_num numeric, lil_dthr timestamp, lil_usr_login varchar(40),
    lil_vias numeric, lil_destino varchar(40), lil_obs varchar(4000)
);
CREATE TABLE cnt (cnt_tipo varchar(10), cnt_serie numeric, cnt_num numeric);
CREATE TABLE cfg (cfg_cgc varchar(20));
INSERT INTO cfg (cfg_cgc) VALUES ('00000000000000');
CREATE TABLE ini (ini_ing_cod varchar(40), ini_cod varchar(40), ini_valor varchar(4000));
CREATE TABLE log_gl (
    log_gl_id numeric PRIMARY KEY, log_gl_dthr timestamp, log_gl_acao varchar(40), log_gl_dado text, log_gl_concluido numeric, log_gl_mensagem varchar(4000)
);
-- SQL Server compares a varchar with an integer by converting implicitly; the integration's SQL
-- relies on it (AtualizarStatusService: id_integracao = <int>).
CREATE CAST (integer AS text) WITH INOUT AS IMPLICIT;
