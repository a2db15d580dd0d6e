-- The integration's own tables, with the columns its SQL names.
CREATE TABLE fila_rcl_clickvita (
    id varchar(40), os_serie numeric, os_num numeric, os_smm_num numeric, rcl_tpcod varchar(10), rcl_cod varchar(20),
    os_str varchar(20), pac numeric, dthr_insert timestamp, dthr_proc timestamp, status_rcl varchar(5), status_fila varchar(40),
    processo_id varchar(20), job_id varchar(100), tempoexecucao numeric, qtdprocpara numeric
);
CREATE TABLE arquivos_integracao_clickvita (
    id_arquivo varchar(40), id_integracao varchar(60), id_integracao_item varchar(200), os_serie numeric, os_num numeric,
    os_smm_num numeric, rcl_cod varchar(20), rcl_tpcod varchar(10), os_str varchar(20), pac numeric,
    protocol_identifier varchar(100), protocol_password varchar(100), rcl_dthr_lib timestamp, rcl_dthr_adendo timestamp,
    rcl_ret_num numeric, dt_reg timestamp, status varchar(4000), arquivo text, job_id varchar(100), processo_id varchar(20)
);
CREATE TABLE arq_intconc_clickvita (
    id varchar(40), os_serie numeric, os_num numeric, os_smm_nums varchar(4000), dt_integracao timestamp, status varchar(4000),
    tipo varchar(10), arquivo text, job_id varchar(100), processo_id varchar(20), tempoexecucao numeric, qtdprocpara numeric
);
CREATE TABLE arq_integrados_clickvita (
    id varchar(40), os_serie numeric, os_num numeric, os_smm_num numeric, rcl_dthr_lib timestamp, dt_integracao timestamp,
    obs varchar(4000), id_arquivo varchar(40), status varchar(100), job_id varchar(100)
);
CREATE TABLE rcl_status_clickvita (
    rcl_c_seq numeric, rcl_c_osm_serie numeric, rcl_c_osm_num numeric, rcl_c_smm_num numeric, rcl_c_rcl_cod varchar(20),
    rcl_c_pac_reg numeric, rcl_c_rcl_stat varchar(5), rcl_c_stat_envio varchar(5), rcl_c_dthr_envio timestamp
);
CREATE TABLE logs_integracao_clickvita (
    id varchar(40), os_serie numeric, os_num numeric, os_smm_num numeric, rcl_cod varchar(20), os_str varchar(20), pac numeric,
    dthr_log timestamp, passo varchar(4000)
);
CREATE TABLE inidistribuicaolaudos (status varchar(10));
CREATE TABLE arq_rein_int (hostname varchar(100), tipo varchar(20));
CREATE TABLE arq_host_int (hostname varchar(100), tipo varchar(20));
CREATE TABLE config_integra_bcs (
    config_gcc varchar(20), config_unitid varchar(100), config_cod_instituicao varchar(100), config_prefixo varchar(20)
);
