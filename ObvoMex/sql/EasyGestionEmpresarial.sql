-- Tables and catalogue rows that ObvoMex and kardex read and write, in T-SQL.
CREATE DATABASE EasyGestionEmpresarial
GO
CREATE DATABASE EasyContabilidad
GO
USE EasyGestionEmpresarial
GO
CREATE TABLE dbo.tbl_maestromovinvent (
    compania varchar(3) NOT NULL,
    sucursal varchar(3) NOT NULL,
    oficina varchar(3) NOT NULL,
    tipo_mov varchar(10) NOT NULL,
    num_mov int NOT NULL,
    fecha_mov datetime NULL,
    tx_referencia varchar(300) NULL,
    tipo_idcliente varchar(1) NULL,
    numero_idcliente varchar(20) NULL,
    tipo_documento varchar(10) NULL,
    num_documento varchar(20) NULL,
    monto decimal(18,4) NULL,
    idbodega varchar(10) NULL,
    contabilizado varchar(1) NULL,
    fechacontabilizacion datetime NULL,
    tipocomprobante varchar(10) NULL,
    numerocomprobante int NULL,
    estacionid varchar(10) NULL,
    userid varchar(20) NULL,
    fecharegistro datetime NULL,
    fecha_ingreso_aduana datetime NULL,
    dui varchar(20) NULL,
    orden_compra varchar(20) NULL,
    factura_exterior varchar(20) NULL,
    numero_referencia varchar(20) NULL,
    fecha_vencimiento_pago datetime NULL,
    fecha_pago datetime NULL,
    idbodegadestino varchar(10) NULL,
    tipo_mov_prod varchar(10) NULL,
    num_mov_prod int NULL,
    excedente decimal(18,4) NULL,
    tipo_mov_exc varchar(10) NULL,
    num_mov_exc int NULL,
    ctcosto varchar(20) NULL,
    cuenta_motivo varchar(20) NULL,
    estado varchar(1) NULL,
    seriefactura varchar(40) NULL,
    serie_factura varchar(40) NOT NULL,
    noautorizacionsri varchar(50) NULL,
    tipo_doc_inv varchar(10) NULL,
    numero_doc_inv varchar(20) NULL,
    tipo_causa varchar(10) NOT NULL,
    observaciones varchar(300) NULL,
    tipo_doc_exterior varchar(10) NULL,
    sucursalasiento varchar(3) NULL,
    oficinaasiento varchar(3) NULL,
    ctcostoasiento varchar(20) NULL
);
CREATE TABLE dbo.tbl_movinvent (
    NumeroSecuencialMovimiento bigint IDENTITY(1,1) NOT NULL,
    compania varchar(3) NOT NULL,
    sucursal varchar(3) NOT NULL,
    oficina varchar(3) NOT NULL,
    tipo_mov varchar(10) NOT NULL,
    num_mov int NOT NULL,
    codigo_producto varchar(20) NOT NULL,
    secuencial int NOT NULL,
    fecha_mov datetime NULL,
    cantidad int NULL,
    precio decimal(18,4) NULL,
    tx_referencia varchar(300) NULL,
    moneda varchar(3) NULL,
    idbodega varchar(10) NULL,
    estacionid varchar(10) NULL,
    userid varchar(20) NULL,
    fechaingreso datetime NULL,
    fob decimal(18,4) NULL,
    flete decimal(18,4) NULL,
    otros_costos_importacion decimal(18,4) NULL,
    costo_importacion_unitario decimal(18,4) NULL,
    idbodegadestino varchar(10) NULL,
    saldoexistencias int NULL,
    costopromedio decimal(18,4) NULL,
    otros_gastos_nacionalizacion decimal(18,4) NULL,
    serie_factura varchar(40) NOT NULL,
    tipo_causa varchar(10) NOT NULL,
    entero int NULL,
    fraccion int NULL,
    iva_unitario decimal(18,4) NULL,
    tbl_movinvent int NULL,
    cantidad_total int NULL,
    costo_inv decimal(18,4) NULL,
    costo_total decimal(18,4) NULL,
    estado varchar(10) NULL,
    costo_unitario decimal(18,4) NULL,
    ice_unitario decimal(18,4) NULL
);
CREATE TABLE dbo.tbl_articulos (
    compania varchar(3) NOT NULL,
    codigo varchar(20) NOT NULL,
    existencias int NULL,
    valor_pos int NULL,
    ppp decimal(18,4) NULL,
    fecha_mod_precios datetime NULL
);
CREATE TABLE dbo.tbl_bodegaproducto (
    compania varchar(3) NOT NULL,
    sucursal varchar(3) NOT NULL,
    oficina varchar(3) NOT NULL,
    idbodega varchar(10) NOT NULL,
    codigo varchar(20) NOT NULL,
    existencias int NULL
);
CREATE TABLE dbo.tbl_bodegas (
    idbodega varchar(10) NOT NULL,
    compania varchar(3) NOT NULL,
    sucursal varchar(3) NOT NULL,
    oficina varchar(3) NOT NULL
);
CREATE TABLE dbo.tbl_tipomov (
    TIPO_MOV varchar(10) NOT NULL,
    DESCRIPCION varchar(60) NULL,
    ESTADO varchar(10) NULL,
    naturaleza varchar(1) NULL,
    afecta_costo varchar(1) NULL,
    tipo_costo varchar(1) NULL
);
CREATE TABLE dbo.tbl_tipocausa (
    TIPO_CAUSA varchar(10) NOT NULL,
    DESCRIPCION varchar(60) NULL,
    abreviatura varchar(10) NULL,
    estado varchar(10) NULL
);
CREATE TABLE dbo.tbl_tipomovcausa (
    TIPO_MOV varchar(10) NOT NULL,
    TIPO_CAUSA varchar(10) NOT NULL
);
CREATE TABLE EasyContabilidad.dbo.CTCOSTO (
    compania varchar(3) NOT NULL,
    sucursal varchar(3) NOT NULL,
    oficina varchar(3) NOT NULL,
    ctcosto varchar(20) NOT NULL
);
GO
INSERT INTO dbo.tbl_tipomov (TIPO_MOV, DESCRIPCION, ESTADO, naturaleza, afecta_costo, tipo_costo) VALUES
    ('TRASPASOS', 'INGRESO POR TRASPASO', 'ACTIVO', 'I', 'N', 'K'),
    ('STRASPASOS', 'SALIDA POR TRASPASO', 'ACTIVO', 'E', 'N', 'K');
INSERT INTO dbo.tbl_tipocausa (TIPO_CAUSA, DESCRIPCION, abreviatura, estado) VALUES
    ('INCOBODSOB', 'INCONSISTENCIA BODEGA SOBRANTE', 'SOB', 'ACTIVO'),
    ('INCOBODFAL', 'INCONSISTENCIA BODEGA FALTANTE', 'FAL', 'ACTIVO');
INSERT INTO dbo.tbl_tipomovcausa (TIPO_MOV, TIPO_CAUSA) VALUES
    ('TRASPASOS', 'INCOBODSOB'), ('TRASPASOS', 'INCOBODFAL'),
    ('STRASPASOS', 'INCOBODSOB'), ('STRASPASOS', 'INCOBODFAL');
GO
