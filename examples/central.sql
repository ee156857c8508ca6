-- Example data for the central server (127.0.0.1), run after ObvoMex/sql/EasyGestionEmpresarial.sql.
USE EasyGestionEmpresarial
GO
INSERT INTO dbo.tbl_articulos (compania, codigo, existencias, valor_pos, ppp, fecha_mod_precios) VALUES
    ('002', 'A100', 0, 10, 25.0000, '2026-01-05 09:00:00'),
    ('002', 'B200', 0, 1, 4.5000, '2026-01-05 09:00:00'),
    ('001', 'A100', 120, 10, 25.0000, '2026-01-05 09:00:00'),
    ('001', 'B200', 40, 1, 4.5000, '2026-01-05 09:00:00');
INSERT INTO dbo.tbl_bodegas (idbodega, compania, sucursal, oficina) VALUES
    ('F05', '001', '01', '005'),
    ('B01', '001', '01', '001');
INSERT INTO dbo.tbl_bodegaproducto (compania, sucursal, oficina, idbodega, codigo, existencias) VALUES
    ('001', '01', '005', 'F05', 'A100', 30),
    ('001', '01', '005', 'F05', 'B200', 10),
    ('001', '01', '001', 'B01', 'A100', 90),
    ('001', '01', '001', 'B01', 'B200', 30);
INSERT INTO EasyContabilidad.dbo.CTCOSTO (compania, sucursal, oficina, ctcosto) VALUES
    ('001', '01', '005', 'CC-005'),
    ('001', '01', '001', 'CC-001');
GO
