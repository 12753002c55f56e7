// Figure lab · ink: the outline shell drawn over every piece (material overlay). The hull is
// pushed out along the normals by a width given in screen pixels, so the line keeps its
// thickness at any distance: width_px * px_scale pixels, turned into metres with focal_px.
shader_type spatial;
render_mode unshaded, cull_front, skip_vertex_transform;

uniform vec4 ink : source_color = vec4(0.106, 0.098, 0.118, 1.0);
uniform float width_px = 2.2;
uniform float px_scale = 1.0;
uniform float focal_px = 4000.0;

void vertex() {
	VERTEX = (MODELVIEW_MATRIX * vec4(VERTEX, 1.0)).xyz;
	vec3 n = normalize((MODELVIEW_MATRIX * vec4(NORMAL, 0.0)).xyz);
	// At depth d one pixel spans d / focal_px metres.
	VERTEX += n * width_px * px_scale * max(-VERTEX.z, 0.01) / focal_px;
	NORMAL = n;
}

void fragment() {
	ALBEDO = ink.rgb;
}
