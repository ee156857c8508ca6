-- Example data for the pharmacy server (127.0.0.2), run after ObvoMex/sql/EasyGestionEmpresarial.sql.
USE EasyGestionEmpresarial
GO
INSERT INTO dbo.tbl_articulos (compania, codigo, existencias, valor_pos, ppp, fecha_mod_precios) VALUES
    ('001', 'A100', 30, 10, 25.0000, '2026-01-05 09:00:00'),
    ('001', 'B200', 10, 1, 4.5000, '2026-01-05 09:00:00');
INSERT INTO dbo.tbl_bodegaproducto (compania, sucursal, oficina, idbodega, codigo, existencias) VALUES
    ('001', '01', '005', 'F05', 'A100', 30),
    ('001', '01', '005', 'F05', 'B200', 10);
GO
