-- Test data: users (PostgreSQL roles plus OPT_USUARIO rows), roles, folders, documents,
-- parameters and connections. Loaded by scripts/start.sh --fresh as role orm.

-- Login roles: each user of the site is a database role (the password is the role's own).
DO $$
DECLARE
    u text;
BEGIN
    FOREACH u IN ARRAY ARRAY['ana', 'luis', 'pedro', 'nadie'] LOOP
        IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = u) THEN
            EXECUTE format('CREATE ROLE %I LOGIN PASSWORD %L', u, u || '123');
        END IF;
    END LOOP;
END
$$;

-- Stored passwords: Utils.Encrypt(password, true, "<ENCRYPTION_KEY>" + USER).
INSERT INTO OPT_USUARIO (ID_USUARIO, TIPO, ADMIN_PERMISOS, GUARDA_RESULTADOS, PROGRAMA_REPORTES, ESTADO, CONS_SIMULTANEAS, PASSWORD, NOMBRE, FAVORITASWEB) VALUES
    ('ORM', 1, 'S', 'S', 'S', 'ACTIVO', 5, 'nigyu1Mw0us=', 'Administrador ORM', 'Q:;D:;R:'),
    ('ANA', 1, 'N', 'N', 'N', 'ACTIVO', 1, '30/Knpq7XeI=', 'Ana López', 'Q:1,2;D:5;R:7'),
    ('MARIA', 2, 'N', 'N', 'N', 'ACTIVO', 1, 'dAqgqQESlRA=', 'María Pérez', 'Q:;D:;R:'),
    ('LUIS', 3, 'N', 'N', 'N', 'ACTIVO', 1, NULL, 'Luis Gómez', NULL),
    ('PEDRO', 1, 'N', 'N', 'N', 'INACTIVO', 1, NULL, 'Pedro Ruiz', NULL);

INSERT INTO OPT_CONFIGURATION (PARAMETER, VALUE) VALUES
    ('LIST_SEPARATOR', ';'),
    ('ANALYSTS_ALLOWED_TO_VIEW_ALL', 'S'),
    ('AUTO_RECOVER_SESSION', 'N');

INSERT INTO OPT_DIRECTORIO (ID_DIRECTORIO, NOMBRE, ID_DIR_PADRE) VALUES
    (1, 'Ventas', 0),
    (2, 'Mensual', 1),
    (3, 'Finanzas', 0);

-- Connections: the password stands as asterisks in CONEXION; PASSWORD is Utils.Encrypt(password, true).
INSERT INTO OPT_CONEXION (ID_CONEXION, NOMBRE, CONEXION, PASSWORD, PARAMSADIC, PROVEEDOR, ACTIVA) VALUES
    (1, 'Datos PostgreSQL', 'XpoProvider=Postgres;Server=127.0.0.1;Port=5432;Database=orm_datos;User Id=orm;Password=***', 'b0M3HNe+j58=', 'Pooling=false', 'PostgreSQL', 'S'),
    (2, 'Datos inactivos', 'XpoProvider=Postgres;Server=127.0.0.1;Port=5432;Database=orm_datos;User Id=orm;Password=***', 'b0M3HNe+j58=', NULL, 'PostgreSQL', 'N');

CREATE TABLE VENTAS_DEMO
(
    CLIENTE varchar(40),
    REGION varchar(20),
    IMPORTE numeric(10, 2)
);
GRANT SELECT ON VENTAS_DEMO TO PUBLIC;
INSERT INTO VENTAS_DEMO (CLIENTE, REGION, IMPORTE) VALUES
    ('Abarrotes Luna', 'Norte', 150),
    ('Ferretería Sol', 'Sur', 80),
    ('Papelería Mar', 'Centro', 300),
    ('Dulces Río', 'Norte', 40);

INSERT INTO OPT_CONSULTA (ID_CONSULTA, NOMBRE, DESCRIPCION, CONSULTA, CNXID, ID_DIRECTORIO, ID_USUARIO, FECHA_REG, TIPODOC, HABILWEB) VALUES
    (1, 'Ventas por cliente', 'Clientes con importe mínimo',
        'SELECT CLIENTE, REGION, IMPORTE FROM VENTAS_DEMO WHERE IMPORTE >= :minimo AND REGION IN (:regiones) ORDER BY CLIENTE', NULL, 1, 'ORM', now(), 'Q', 'S'),
    (2, 'Ventas por región', 'Totales', 'SELECT REGION, SUM(IMPORTE) TOTAL FROM VENTAS_DEMO GROUP BY REGION ORDER BY REGION', NULL, 2, 'ORM', now(), 'Q', 'S'),
    (3, 'Consulta con error', NULL, 'SELECT * FROM TABLA_INEXISTENTE', NULL, 2, 'ORM', now(), 'Q', 'S'),
    (4, 'Productos', 'En la conexión PostgreSQL', 'SELECT NOMBRE, PRECIO FROM PRODUCTOS WHERE PRECIO > :precio ORDER BY NOMBRE', 1, 3, 'ORM', now(), 'Q', 'S'),
    (5, 'Tablero de ventas', NULL,
        '<Dashboard><Title Text="Tablero de ventas" /><Items><Grid ComponentName="gridDashboardItem1" Name="Ventas por región" /><Chart ComponentName="chartDashboardItem1" Name="Tendencia mensual" /></Items></Dashboard>',
        NULL, 1, 'ORM', now(), 'D', 'S'),
    (6, 'Tablero vacío', NULL, NULL, NULL, 1, 'ORM', now(), 'D', 'S'),
    (7, 'Reporte de ventas', NULL,
        '<XtraReportsLayoutSerializer Name="ReporteVentas" DisplayName="Ventas"><Bands><Item1 ControlType="DetailBand" Name="Detalle"><Controls><Item1 ControlType="XRLabel" Name="lblCliente" Text="Cliente" /></Controls></Item1></Bands></XtraReportsLayoutSerializer>',
        NULL, 1, 'ORM', now(), 'R', 'S'),
    (8, 'Reporte vacío', NULL, NULL, NULL, 1, 'ORM', now(), 'R', 'S'),
    (9, 'Consulta conexión inactiva', NULL, 'SELECT 1', 2, 3, 'ORM', now(), 'Q', 'S'),
    (10, 'Consulta oculta', NULL, 'SELECT 1', NULL, 1, 'ORM', now(), 'Q', 'N');

INSERT INTO OPT_LAYOUT (ID_LAYOUT, ID_CONSULTA, NOMBRE, DESCRIPCION, FECHA_REG, ID_USUARIO, NUMERA_LIN) VALUES
    (101, 1, 'Por región', 'Agrupada por región', now(), 'ORM', 'N');

INSERT INTO OPT_PARAMETROS (ID_CONSULTA, POSICION, NOMBRE, TIPO, VALOR, DESCRIPCION, TITULO, VARSUSTITUCION, OBLIGATORIO) VALUES
    (1, 1, 'minimo', 'Número', '0', 'Importe mínimo', 'Importe mínimo', 'N', 'S'),
    (1, 2, 'regiones', 'Texto', '''Norte'',''Sur'',''Centro''', 'Regiones', 'Regiones', 'S', 'S'),
    (4, 1, 'precio', 'Número', '0', 'Precio mínimo', 'Precio mínimo', 'N', 'S');

-- LUIS (type 3) sees query 2 through role VENTAS: folders Ventas and Mensual, not Finanzas.
INSERT INTO OPT_ROLES_USUARIO (ID_USUARIO, ID_ROLE) VALUES ('LUIS', 'VENTAS'), ('MARIA', 'VENTAS');
INSERT INTO OPT_CONSULTAS_ROLE (ID_ROLE, ID_CONSULTA) VALUES ('VENTAS', 2);
