-- ORM metadata schema for PostgreSQL 15: the OPT_* tables, the ORM_UTILS functions and the few Oracle
-- built-ins that the site's SQL calls. Run once, by the database owner, on an empty database:
--   psql -v ON_ERROR_STOP=1 -d orm -f db/schema.sql
-- Each site user is a login role (CREATE ROLE ana LOGIN PASSWORD '...') with a row in OPT_USUARIO
-- (ID_USUARIO 'ANA'); the grants to PUBLIC at the end are all that role needs.

CREATE TABLE opt_configuration (
    parameter varchar(100) PRIMARY KEY,
    value varchar(4000)
);

CREATE TABLE opt_usuario (
    id_usuario varchar(30) PRIMARY KEY,
    tipo integer,
    mru_consultas varchar(4000),
    admin_permisos varchar(1),
    guarda_resultados varchar(1),
    programa_reportes varchar(1),
    estado varchar(20),
    cons_simultaneas integer,
    password varchar(500),
    nombre varchar(200),
    favoritasweb varchar(4000)
);

CREATE TABLE opt_directorio (
    id_directorio integer PRIMARY KEY,
    nombre varchar(200) NOT NULL,
    id_dir_padre integer NOT NULL DEFAULT 0
);

CREATE TABLE opt_consulta (
    id_consulta integer PRIMARY KEY,
    nombre varchar(200),
    descripcion varchar(4000),
    consulta text,
    cnxid integer,
    id_directorio integer,
    id_usuario varchar(30),
    fecha_reg timestamp,
    fecha_mod timestamp,
    id_usuario_mod varchar(30),
    publica varchar(1),
    produccion varchar(1),
    max_segs_dif integer,
    guardado_automatico varchar(1),
    filetype_guardado varchar(20),
    filepath_guardado varchar(1000),
    filename_guardado varchar(1000),
    tipodoc varchar(1),
    habilweb varchar(1)
);

CREATE TABLE opt_layout (
    id_consulta integer NOT NULL,
    id_layout integer NOT NULL,
    nombre varchar(200),
    descripcion varchar(4000),
    fecha_reg timestamp,
    id_usuario varchar(30),
    fecha_mod timestamp,
    id_usuario_mod varchar(30),
    numera_lin varchar(1),
    PRIMARY KEY (id_consulta, id_layout)
);

CREATE TABLE opt_pivot (
    id_consulta integer NOT NULL,
    id_layout integer NOT NULL,
    view_chart varchar(1),
    PRIMARY KEY (id_consulta, id_layout)
);

CREATE TABLE opt_pagesettings (
    id_consulta integer NOT NULL,
    id_layout integer NOT NULL,
    PRIMARY KEY (id_consulta, id_layout)
);

-- Column order matters: ConsultaORM reads the rows of SELECT * by position.
CREATE TABLE opt_parametros (
    id_consulta integer NOT NULL,
    posicion integer NOT NULL,
    nombre varchar(100),
    tipo varchar(50),
    valor varchar(4000),
    descripcion varchar(4000),
    titulo varchar(200),
    msgerror varchar(1000),
    tipomascara varchar(50),
    mascara varchar(200),
    marcador varchar(50),
    mascopciones varchar(20),
    querylista integer,
    itemslista varchar(4000),
    varsustitucion varchar(1),
    obligatorio varchar(1),
    PRIMARY KEY (id_consulta, posicion)
);

CREATE TABLE opt_roles_usuario (
    id_usuario varchar(30) NOT NULL,
    id_role varchar(30) NOT NULL,
    PRIMARY KEY (id_usuario, id_role)
);

CREATE TABLE opt_consultas_role (
    id_role varchar(30) NOT NULL,
    id_consulta integer NOT NULL,
    PRIMARY KEY (id_role, id_consulta)
);

CREATE TABLE opt_conexion (
    id_conexion integer PRIMARY KEY,
    nombre varchar(200) NOT NULL,
    conexion varchar(2000),
    password varchar(500),
    paramsadic varchar(2000),
    proveedor varchar(50),
    activa varchar(1)
);

-- Oracle built-ins used by the given SQL.
CREATE VIEW dual AS SELECT 'X'::varchar(1) AS dummy, localtimestamp(0) AS sysdate;

CREATE FUNCTION nvl(anycompatible, anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';

CREATE FUNCTION decode(text, text, anycompatible, anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS
    'SELECT CASE WHEN $1 IS NOT DISTINCT FROM $2 THEN $3 ELSE $4 END';

CREATE FUNCTION decode(text, text, anycompatible, text, anycompatible, text, anycompatible, anycompatible)
    RETURNS anycompatible LANGUAGE sql IMMUTABLE AS
    'SELECT CASE WHEN $1 IS NOT DISTINCT FROM $2 THEN $3 WHEN $1 IS NOT DISTINCT FROM $4 THEN $5
                 WHEN $1 IS NOT DISTINCT FROM $6 THEN $7 ELSE $8 END';

CREATE FUNCTION to_number(text) RETURNS numeric
    LANGUAGE sql IMMUTABLE AS 'SELECT trim($1)::numeric';

CREATE SCHEMA dbms_application_info;

CREATE FUNCTION dbms_application_info.set_client_info(client_info text) RETURNS void
    LANGUAGE sql AS $$ SELECT set_config('orm.client_info', client_info, false) $$;

-- ORM's own package.
CREATE SCHEMA orm_utils;

CREATE FUNCTION orm_utils.split(list text, sep text DEFAULT ',') RETURNS TABLE (column_value text)
    LANGUAGE sql IMMUTABLE AS
    $$ SELECT trim(x) FROM unnest(string_to_array(list, sep)) AS x WHERE trim(x) <> '' $$;

CREATE FUNCTION orm_utils.join(items text[], sep text DEFAULT ',') RETURNS text
    LANGUAGE sql IMMUTABLE AS $$ SELECT array_to_string(items, sep) $$;

-- Comma list of the folder ids from the root down to the folder, the folder included ('2,5').
CREATE FUNCTION orm_utils.dirpathcomas(dir integer) RETURNS text
    LANGUAGE sql STABLE AS
$$
    WITH RECURSIVE up (id, padre, nivel) AS (
        SELECT id_directorio, id_dir_padre, 1 FROM opt_directorio WHERE id_directorio = dir
        UNION ALL
        SELECT d.id_directorio, d.id_dir_padre, up.nivel + 1
          FROM opt_directorio d JOIN up ON d.id_directorio = up.padre
         WHERE d.id_directorio <> up.id AND up.nivel < 100
    )
    SELECT string_agg(id::text, ',' ORDER BY nivel DESC) FROM up
$$;

-- 1 when dir is dir_consulta or one of its ancestors, else 0.
CREATE FUNCTION orm_utils.validadirconsrec(dir_consulta integer, dir integer) RETURNS integer
    LANGUAGE sql STABLE AS
$$
    SELECT CASE WHEN dir = dir_consulta
                  OR dir::text = ANY (string_to_array(orm_utils.dirpathcomas(dir_consulta), ','))
                THEN 1 ELSE 0 END
$$;

-- 1 when one of the user's roles is granted the query, or the user holds role GLOBAL, else 0.
CREATE FUNCTION orm_utils.consultaautorizada(id_consulta integer, usuario text) RETURNS integer
    LANGUAGE sql STABLE AS
$$
    SELECT CASE WHEN EXISTS (
               SELECT 1
                 FROM opt_roles_usuario ru
                WHERE upper(ru.id_usuario) = upper(usuario)
                  AND (upper(ru.id_role) = 'GLOBAL'
                       OR EXISTS (SELECT 1
                                    FROM opt_consultas_role cr
                                   WHERE cr.id_consulta = consultaautorizada.id_consulta
                                     AND upper(cr.id_role) = upper(ru.id_role))))
                THEN 1 ELSE 0 END
$$;

GRANT USAGE ON SCHEMA orm_utils, dbms_application_info TO PUBLIC;
GRANT SELECT, INSERT, UPDATE, DELETE ON ALL TABLES IN SCHEMA public TO PUBLIC;
