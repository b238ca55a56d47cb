SELECT codigo, descripcion, precio FROM productos WHERE codigo = %CODIGO%
